/*
 * Component holding one public flag that other scripts read or set.
 */
using UnityEngine;

public class AutomaticProcessing : MonoBehaviour
{
    public bool IsAutomaticProcessing;
}
