/*
 * Copies the image lines of a COLMAP images.txt in inputFolder whose IMAGE_ID falls in an
 * inclusive range into images.txt under persistentDataPath/temp, renumbering them from 1 in file
 * order.
 */
using UnityEngine;
using System.IO;

/// <summary>
/// Extrait images.txt dans Application.persistentDataPath/temp
/// Renumérote les IMAGE_ID de 1 à N
/// </summary>
public class ColmapSubsetExtractorRenumber : MonoBehaviour
{
    int startId = 10;
    int endId = 30;

    string outputFolder => Path.Combine(Application.persistentDataPath, "temp");

    public void ExtractSubset(string inputFolder, int start, int end)
    {
        // The fields are overwritten on every call, so each run uses only the range passed in.
        startId = start;
        endId = end;

        string imagesPath = Path.Combine(inputFolder, "images.txt");

        if (!File.Exists(imagesPath))
        {
            Debug.LogError("images.txt introuvable dans " + inputFolder);
            return;
        }

        Directory.CreateDirectory(outputFolder);

        var lines = File.ReadAllLines(imagesPath);
        var extracted = new System.Collections.Generic.List<string>();

        int newId = 1;

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                continue;

            var parts = line.Split(' ');
            // Lines whose first token is not an integer are skipped. Example: with range 10-30, if
            // images 10 to 30 each appear once in order, they become 1 to 21, while camera IDs and
            // the other tokens stay unchanged.
            if (int.TryParse(parts[0], out int imageId))
            {
                if (imageId >= startId && imageId <= endId)
                {
                    parts[0] = newId.ToString();
                    extracted.Add(string.Join(" ", parts));
                    newId++;
                }
            }
        }

        // Images.txt
        using (var writer = new StreamWriter(Path.Combine(outputFolder, "images.txt")))
        {
            writer.WriteLine("# Image list with two lines per image:");
            writer.WriteLine("# IMAGE_ID, QW, QX, QY, QZ, TX, TY, TZ, CAMERA_ID, IMAGE_NAME");
            writer.WriteLine("# POINTS2D[] as X, Y, POINT3D_ID");

            foreach (var entry in extracted)
            {
                writer.WriteLine(entry);
                // Each image gets an empty second line, which the pairing in ColmapTxtToBin reads
                // as zero 2D points.
                writer.WriteLine(); // ligne vide obligatoire COLMAP
            }
        }

       

        Debug.Log("Extraction + renumérotation terminée. Résultat dans " + outputFolder);
    }
}
