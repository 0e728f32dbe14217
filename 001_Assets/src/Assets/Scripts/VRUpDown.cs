/*
 * Moves the camera rig, found by name, and this object together by 0.15 units down or up, so their
 * relative offset stays the same.
 */
using UnityEngine;

public class VRUpDown : MonoBehaviour
{
    public void Down()
    {
        GameObject.Find("[BuildingBlock] Camera Rig").transform.position -= new Vector3(0,0.15f,0);
        transform.position -= new Vector3(0, 0.15f, 0);

    }
    public void Up()
    {
        GameObject.Find("[BuildingBlock] Camera Rig").transform.position += new Vector3(0,0.15f,0);
        transform.position += new Vector3(0, 0.15f, 0);

    }
}
