/*
 * Converts COLMAP cameras.txt, images.txt and points3D.txt in one folder into binary files beside
 * them, using BinaryWriter's little-endian encoding. Each writer reads its text file, filters out
 * comments and blank lines, then writes a 64-bit count followed by one fixed-order record per
 * entry. The three conversions share nothing but the folder, and any parse failure throws out of
 * ConvertColmapTxtToBin and stops the later files.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class ColmapTxtToBin : MonoBehaviour
{
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    private static int CameraModelToId(string model)
    {
        // modèle simple : PINHOLE
        return 1;
    }
    public void ConvertColmapTxtToBin(string binFolder)
    {
       
            WriteCamerasBin(
                Path.Combine(binFolder, "cameras.txt"),
                Path.Combine(binFolder, "cameras.bin"));

            WriteImagesBin(
                Path.Combine(binFolder, "images.txt"),
                Path.Combine(binFolder, "images.bin"));

            WritePoints3DBin(
                Path.Combine(binFolder, "points3D.txt"),
                Path.Combine(binFolder, "points3D.bin"));

            UnityEngine.Debug.Log("✅ COLMAP TXT → BIN terminé.");
        
    }

    static void WriteCString(BinaryWriter writer, string text)
    {
        // Writes the UTF-8 bytes and then a zero byte, so the name is null-terminated with no
        // length prefix.
        writer.Write(Encoding.UTF8.GetBytes(text));
        writer.Write((byte)0);
    }

    void WriteImagesBin(string inputPath, string outputPath)
    {
        var lines = File.ReadAllLines(inputPath);

        using var writer = new BinaryWriter(File.Open(outputPath, FileMode.Create));

        // Filtrer les lignes valides d’image
        var imageEntries = new System.Collections.Generic.List<(string line, string pointsLine)>();

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];

            // Ignorer commentaires ou lignes vides
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                continue;

            // An image line needs ten tokens with an integer first one; other lines are skipped
            // without consuming the line that follows.
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            // Skip toute ligne qui n'est pas une ligne d’image valide
            if (parts.Length < 10) continue;
            if (!int.TryParse(parts[0], out _)) continue;

            string pointsLine = "";

            // La ligne suivante existe ?
            if (i + 1 < lines.Length)
            {
                pointsLine = lines[i + 1];
                // The next line is taken as this image's 2D points whatever it holds, so a blank
                // line becomes zero observations.
                i++; // on consomme la paire de lignes
            }

            imageEntries.Add((line, pointsLine));
        }

        // Écrire le nombre d'images → VALIDE
        writer.Write((ulong)imageEntries.Count);

        // Entries were collected first because the count written just above has to precede the
        // records.
        foreach (var entry in imageEntries)
        {
           
                var parts = entry.line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);


                writer.Write(int.Parse(parts[0], CI));

                // Tokens 1-7 are the four quaternion and three translation components, written as
                // doubles.
                for (int i = 1; i <= 7; i++)
                    writer.Write(double.Parse(parts[i], CI));

                writer.Write(int.Parse(parts[8], CI));
                WriteCString(writer, parts[9]);

                // Lecture des observations 2D
                var pts = entry.pointsLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Observations come in X, Y, POINT3D_ID triples. Example: "10.5 20.0 -1 30.2 40.1
                // 7" gives 2 points with IDs -1 and 7.
                ulong numPoints = (ulong)(pts.Length / 3);

                writer.Write(numPoints);

                for (int p = 0; p < pts.Length; p += 3)
                {
                    writer.Write(double.Parse(pts[p], CI));
                    writer.Write(double.Parse(pts[p + 1], CI));
                    // The ID is parsed as a double, then converted, so it is written as a 64-bit
                    // integer.
                    writer.Write(Convert.ToInt64(double.Parse(pts[p + 2], CI)));
                }
            
        }
    }




    void WriteCamerasBin(string inputPath, string outputPath)
{
    var lines = File.ReadLines(inputPath)
                    .Where(l => !string.IsNullOrWhiteSpace(l) && !l.StartsWith("#"))
                    .ToList();

    using var writer = new BinaryWriter(File.Open(outputPath, FileMode.Create));

    // → nombre réel de caméras
    writer.Write((ulong)lines.Count);

    foreach (var line in lines)
    {
        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        int cameraId = int.Parse(parts[0]);

        writer.Write(cameraId);
        // The model ID is written as 1 for every camera, and tokens 2-3 are written as 64-bit
        // width and height. Model token 1 is not read, and exactly four parameters from tokens 4-7
        // follow.
        writer.Write(1); // PINHOLE
        writer.Write(ulong.Parse(parts[2]));
        writer.Write(ulong.Parse(parts[3]));

        for (int i = 4; i <= 7; i++)
            writer.Write(double.Parse(parts[i], CI));
    }
}



void WritePoints3DBin(string inputPath, string outputPath)
{
    var lines = File.ReadLines(inputPath)
                    .Where(l => !string.IsNullOrWhiteSpace(l) && !l.StartsWith("#"))
                    .ToList();

    using var writer = new BinaryWriter(File.Open(outputPath, FileMode.Create));

    writer.Write((ulong)lines.Count);

    foreach (var line in lines)
    {
        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        // Writes a 64-bit ID, then three double coordinates, three colour bytes and a double
        // error, in that order.
        writer.Write(long.Parse(parts[0])); // point3D_id

        for (int i = 1; i <= 3; i++)
            writer.Write(double.Parse(parts[i], CI)); // X Y Z

        for (int i = 4; i <= 6; i++)
            writer.Write(byte.Parse(parts[i], CI)); // R G B

        writer.Write(double.Parse(parts[7], CI)); // erreur

        int trackCount = parts.Length - 8;
        // The remaining tokens are IMAGE_ID/POINT2D_IDX pairs. Example: a 12-token line leaves 4
        // track tokens, written as a count of 2 followed by four 32-bit ints.
        writer.Write((ulong)(trackCount / 2));

        for (int i = 8; i < parts.Length; i++)
            writer.Write(int.Parse(parts[i])); // id image / index point 2D
    }
}

}
