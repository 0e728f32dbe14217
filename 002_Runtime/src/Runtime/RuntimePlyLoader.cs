/*
 * Reads a binary little-endian PLY file into flat per-splat arrays. The header is scanned line by
 * line to build, for the vertex element only, a list of property kinds and their declared PLY
 * types in file order. After checking that the body is long enough, every vertex is read by
 * walking that list, and the raw values are converted: scales go through exp, opacity through a
 * sigmoid into alpha, and rest coefficients fill 45 float slots per splat. Any rejected header,
 * short body or thrown exception yields null, with exceptions logged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class RuntimePlyLoader
{
    public class SplatSceneData
    {
        public int SplatCount;
        public Vector3[] Positions;
        public Vector4[] Colors;
        public Vector3[] Scales;
        public Vector4[] Rotations;
        /// <summary>
        /// Flat storage with 45 floats per splat; splat i owns indices i * 45 to i * 45 + 44, and
        /// slots with no matching property stay zero.
        /// </summary>
        public float[] SHs;
        /// <summary>
        /// Filled from any of the dist, dist_decay or dist_embedded properties; zero when none is
        /// present.
        /// </summary>
        public float[] Distances;
    }

    private enum PropType
    {
        Skip, X, Y, Z, NX, NY, NZ, R, G, B, SH, Opacity, Scale0, Scale1, Scale2, Rot0, Rot1, Rot2, Rot3, Distance
    }

    public static SplatSceneData LoadPly(string filepath)
    {
        // A missing file returns null without logging, unlike the failures caught below.
        if (!File.Exists(filepath)) return null;

        try
        {
            // Header lines are read byte by byte straight from this stream, so the stream's
            // position ends exactly at the first body byte, where the BinaryReader below starts.
            using (FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int vertexCount = 0;
                List<PropType> schema = new List<PropType>();
                List<string> types = new List<string>(); // PLY type of each vertex property
                bool inVertex = false;
                int shCounter = 0;

                while (true)
                {
                    string line = ReadLine(fs);
                    if (line == null) break;
                    line = line.Trim();

                    // A missing format line is not rejected; the body is then still read as
                    // little-endian.
                    if (line.StartsWith("format") && line != "format binary_little_endian 1.0") return null; // ASCII and big-endian bodies aren't read
                    if (line.StartsWith("element vertex"))
                    {
                        string[] p = line.Split(' ');
                        // A malformed count makes int.Parse throw, which the catch turns into
                        // null.
                        if (p.Length >= 3) vertexCount = int.Parse(p[2]);
                        inVertex = true;
                    }
                    else if (line.StartsWith("element")) inVertex = false;
                    else if (inVertex && line.StartsWith("property"))
                    {
                        string[] p = line.Split(' ');
                        string name = p[p.Length - 1];
                        // Integer-typed properties map to Skip, but their type is still recorded
                        // so the right number of bytes is consumed for them.
                        bool isFloat = p[1] == "float" || p[1] == "float32" || p[1] == "double" || p[1] == "float64";
                        schema.Add(isFloat ? MapProperty(name, ref shCounter) : PropType.Skip);
                        types.Add(p[1]);
                    }
                    else if (line == "end_header")
                    {
                        break;
                    }
                }

                if (vertexCount <= 0) return null;
                if (schema.Count == 0) return null;
                // Keeps vertexCount * 45 within int range for the SHs allocation; the limit is
                // 47,721,858 vertices.
                if (vertexCount > int.MaxValue / 45) return null;

                // Every vertex stores one value of its type per listed property; the body must hold them all.
                long requiredBytes = (long)vertexCount * types.Sum(TypeSize);
                // For example, 1,000 vertices with 14 float properties need 56,000 bytes after
                // end_header; fewer remaining bytes means null.
                if (requiredBytes > fs.Length - fs.Position) return null;

                SplatSceneData data = new SplatSceneData
                {
                    SplatCount = vertexCount,
                    Positions = new Vector3[vertexCount],
                    Colors = new Vector4[vertexCount],
                    Scales = new Vector3[vertexCount],
                    Rotations = new Vector4[vertexCount],
                    SHs = new float[vertexCount * 45],
                    Distances = new float[vertexCount]
                };

                using (BinaryReader br = new BinaryReader(fs))
                {
                    PropType[] propArray = schema.ToArray();
                    int propCount = propArray.Length;

                    for (int i = 0; i < vertexCount; i++)
                    {
                        // Counts SH properties within this vertex only, so the n-th f_rest
                        // property in header order lands in slot n.
                        int currentSH = 0;
                        float x=0,y=0,z=0, r=0,g=0,b=0, sx=0,sy=0,sz=0, op=0;
                        // Rotation defaults to (1, 0, 0, 0) and the other values to zero when the
                        // header lacks the matching property.
                        float sq0=1,sq1=0,sq2=0,sq3=0;
                        float dist=0;

                        for (int j = 0; j < propCount; j++)
                        {
                            // The value is read even for Skip entries, because every listed
                            // property occupies bytes in the body and skipping the read would
                            // misalign every later value.
                            float val = ReadValue(br, types[j]);
                            switch (propArray[j])
                            {
                                case PropType.X: x = val; break;
                                case PropType.Y: y = val; break;
                                case PropType.Z: z = val; break;
                                case PropType.R: r = val; break;
                                case PropType.G: g = val; break;
                                case PropType.B: b = val; break;
                                case PropType.Opacity: op = val; break;
                                case PropType.Scale0: sx = val; break;
                                case PropType.Scale1: sy = val; break;
                                case PropType.Scale2: sz = val; break;
                                case PropType.Rot0: sq0 = val; break;
                                case PropType.Rot1: sq1 = val; break;
                                case PropType.Rot2: sq2 = val; break;
                                case PropType.Rot3: sq3 = val; break;
                                case PropType.Distance: dist = val; break;
                                case PropType.SH:
                                    // Only the first 45 SH properties are stored; any further ones
                                    // are still read and dropped.
                                    if (currentSH < 45) data.SHs[i * 45 + currentSH] = val;
                                    currentSH++;
                                    break;
                            }
                        }

                        data.Positions[i] = new Vector3(x, y, z);
                        // Scales are stored as logarithms, so a stored 0 becomes a scale of 1.
                        data.Scales[i] = new Vector3(Mathf.Exp(sx), Mathf.Exp(sy), Mathf.Exp(sz));
                        data.Rotations[i] = new Vector4(sq0, sq1, sq2, sq3);
                        // Logistic sigmoid maps any opacity value into the range 0 to 1; a stored
                        // 0 gives alpha 0.5 and a stored 2 gives about 0.88.
                        float alpha = 1.0f / (1.0f + Mathf.Exp(-op));
                        data.Colors[i] = new Vector4(r, g, b, alpha);
                        data.Distances[i] = dist;
                    }
                }
                return data;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("LoadPly Error: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Maps a float property name to the field it fills; unknown names become Skip.
    /// </summary>
    private static PropType MapProperty(string name, ref int shCounter)
    {
        switch (name)
        {
            case "x": return PropType.X;
            case "y": return PropType.Y;
            case "z": return PropType.Z;
            case "f_dc_0": return PropType.R;
            case "f_dc_1": return PropType.G;
            case "f_dc_2": return PropType.B;
            case "opacity": return PropType.Opacity;
            case "scale_0": return PropType.Scale0;
            case "scale_1": return PropType.Scale1;
            case "scale_2": return PropType.Scale2;
            case "rot_0": return PropType.Rot0;
            case "rot_1": return PropType.Rot1;
            case "rot_2": return PropType.Rot2;
            case "rot_3": return PropType.Rot3;
            case "dist":
            case "dist_decay":
            case "dist_embedded": return PropType.Distance;
            default:
                if (name.StartsWith("f_rest_"))
                {
                    return PropType.SH;
                }
                return PropType.Skip;
        }
    }

    /// <summary>
    /// Byte size of one value of a PLY type, used for the body length check; it has to agree with
    /// the bytes ReadValue consumes for the same type name, with 4 bytes for int, uint, float and
    /// any other name.
    /// </summary>
    private static int TypeSize(string type)
    {
        switch (type)
        {
            case "char": case "uchar": case "int8": case "uint8": return 1;
            case "short": case "ushort": case "int16": case "uint16": return 2;
            case "double": case "float64": return 8;
            default: return 4;
        }
    }

    /// <summary>
    /// Reads one value of the given PLY type and widens it to float; large int or uint values and
    /// doubles lose precision.
    /// </summary>
    private static float ReadValue(BinaryReader br, string type)
    {
        switch (type)
        {
            case "char": case "int8": return br.ReadSByte();
            case "uchar": case "uint8": return br.ReadByte();
            case "short": case "int16": return br.ReadInt16();
            case "ushort": case "uint16": return br.ReadUInt16();
            case "int": case "int32": return br.ReadInt32();
            case "uint": case "uint32": return br.ReadUInt32();
            case "double": case "float64": return (float)br.ReadDouble();
            default: return br.ReadSingle();
        }
    }

    /// <summary>
    /// Returns one header line without its LF and with every CR dropped, treating each byte as one
    /// character. It returns null only at end of stream with nothing read, so a last line without a
    /// newline is still returned.
    /// </summary>
    private static string ReadLine(Stream stream)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        int b;
        while ((b = stream.ReadByte()) != -1 && b != 10)
        {
            if (b != 13) sb.Append((char)b);
        }
        if (b == -1 && sb.Length == 0) return null;
        return sb.ToString();
    }
}
