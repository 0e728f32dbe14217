/*
 * Aligns one COLMAP text reconstruction (source) onto another (reference) with a similarity
 * transform and writes a transformed copy. AlignAndExport loads camera centers and camera-to-world
 * rotations from both images.txt files, keyed by image name, and pairs the images that share a
 * name. CalculateTransformMath runs RANSAC over random pairs of those cameras, scoring each pair's
 * fit from CalculateHornMath, then refits on the best inlier set. The resulting scale, rotation
 * and translation map a source point p to scale * R * p + T. TransformPoints3D and TransformImages
 * apply that mapping line by line to points3D.txt and images.txt, while cameras.txt is copied as
 * is.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;

public class ColmapAlignerRobust : MonoBehaviour
{
    [Header("Dossier de RÉFÉRENCE (Le bon scan)")]
    public string refColmapFolder = @"C:\Projet\Ref";
    [Header("Dossier SOURCE (Le mauvais scan)")]
    public string srcColmapFolder = @"C:\Projet\Src";
    [Header("Sortie")]
    public string outputFolder = @"C:\Projet\Aligned";

    [Header("Paramètres de Robustesse (RANSAC)")]
    public float ransacTolerancePercent = 0.05f;
    /// <summary>
    /// This is an upper bound on sampled pairs. Draws that pick the same index twice still use up
    /// an iteration, and the loop can stop early once more than 95% of cameras are inliers.
    /// </summary>
    public int ransacIterations = 3000;

    /// <summary>
    /// Similarity transform applied as scale * R * p + T; only the upper-left 3x3 of R is used.
    /// </summary>
    public struct AlignResult
    {
        public Matrix4x4 R;
        public Vector3 T;
        public float scale;
    }

    /// <summary>
    /// Camera pose in world terms: C is the optical center, and R_c2w rotates camera axes into
    /// world axes, so its columns are the camera's x, y and z axes.
    /// </summary>
    public struct MathPose
    {
        public Vector3 C;
        public Matrix4x4 R_c2w;
    }

    [ContextMenu("Aligner Robuste et Exporter")]
    public void AlignAndExport()
    {
        Debug.Log("Chargement des poses Référence...");
        // A missing images.txt yields an empty dictionary, so the intersection check below catches
        // it.
        var refPoses = LoadCameraPoses(Path.Combine(refColmapFolder, "images.txt"));

        Debug.Log("Chargement des poses Source...");
        var srcPoses = LoadCameraPoses(Path.Combine(srcColmapFolder, "images.txt"));

        // Cameras are paired only by identical image name; image IDs play no part.
        List<string> commonList = refPoses.Keys.Intersect(srcPoses.Keys).ToList();
        if (commonList.Count < 2)
        {
            Debug.LogError("ERREUR : Pas assez d'images communes (Mini: 2).");
            return;
        }

        Debug.Log($"<color=green>Alignement Pure Math basé sur {commonList.Count} images communes</color>.");

        AlignResult finalAlign = CalculateTransformMath(commonList, srcPoses, refPoses);
        Debug.Log($"Matrice finale :\nScale: {finalAlign.scale}\nTrans: {finalAlign.T}");

        Directory.CreateDirectory(outputFolder);
        // A similarity transform of the world leaves intrinsics unchanged, so cameras.txt is
        // copied, overwriting any existing file.
        File.Copy(Path.Combine(srcColmapFolder, "cameras.txt"), Path.Combine(outputFolder, "cameras.txt"), true);

        Debug.Log("Transformation des points 3D...");
        TransformPoints3D(Path.Combine(srcColmapFolder, "points3D.txt"), Path.Combine(outputFolder, "points3D.txt"), finalAlign);

        Debug.Log("Transformation des images (poses)...");
        TransformImages(Path.Combine(srcColmapFolder, "images.txt"), Path.Combine(outputFolder, "images.txt"), finalAlign);

        Debug.Log($"<color=cyan>SUCCÈS ! Export terminé dans : {outputFolder}</color>");
    }

    private AlignResult CalculateTransformMath(List<string> commonList, Dictionary<string, MathPose> src, Dictionary<string, MathPose> refP)
    {
        // Derives an inlier distance from the spread of the reference centers, keeps the
        // two-camera hypothesis that explains the most centers, then refits on its inliers.
        int N = commonList.Count;

        Vector3 cRef = Vector3.zero;
        foreach (var name in commonList) { cRef += refP[name].C; }
        cRef /= N;

        float sumCenterDist = 0;
        foreach (var name in commonList)
        {
            sumCenterDist += Vector3.Distance(refP[name].C, cRef);
        }
        float avgCenterDist = sumCenterDist / N;

        // Example: a mean spread of 4 with tolerance 0.05 gives 0.2, while a mean spread of 0.5
        // would give 0.025, which is raised to the 0.05 floor.
        float threshold = avgCenterDist * ransacTolerancePercent;
        if (threshold < 0.05f) threshold = 0.05f;

        int bestInlierCount = 0;
        List<string> bestInliers = new List<string>();
        // Unseeded, so the chosen inliers can differ between runs.
        System.Random rnd = new System.Random();

        for (int i = 0; i < ransacIterations; i++)
        {
            int idx1 = rnd.Next(N);
            int idx2 = rnd.Next(N);
            // A pair made of one camera twice has no spread to fit, so the iteration is spent
            // without a hypothesis.
            if(idx1 == idx2) continue;

            List<string> dummyList = new List<string> { commonList[idx1], commonList[idx2] };
            // Two centers fix scale and translation; the orientation points of the same two
            // cameras also constrain rotation about the line joining them.
            AlignResult tempAlign = CalculateHornMath(dummyList, src, refP);

            List<string> inliers = new List<string>();
            foreach (var name in commonList)
            {
                Vector3 pSrc = src[name].C;
                // Each source center is mapped by the candidate and compared with its reference
                // center, in reference units.
                Vector3 pTrans = tempAlign.scale * RotateVec(tempAlign.R, pSrc) + tempAlign.T;
                if (Vector3.Distance(pTrans, refP[name].C) < threshold)
                {
                    inliers.Add(name);
                }
            }

            // Strictly greater, so ties keep the earlier hypothesis.
            if (inliers.Count > bestInlierCount)
            {
                bestInlierCount = inliers.Count;
                bestInliers = inliers;
            }

            // Stops once more than 95% of the common cameras agree. With 20 cameras that needs all
            // 20, since 19 is not above 19.
            if (bestInlierCount > N * 0.95f) break;
        }

        // If no hypothesis reached two inliers, the refit falls back to every common camera.
        if (bestInliers.Count < 2) bestInliers = commonList;

        Debug.Log($"<color=yellow>RANSAC Math a validé {bestInliers.Count}/{N} caméras.</color>");
        return CalculateHornMath(bestInliers, src, refP);
    }

    /// <summary>
    /// Fits scale, rotation and translation with a quaternion method: scale comes from the ratio of
    /// spreads, rotation from the dominant eigenvector of a 4x4 matrix built from
    /// cross-covariances, and translation from the centroids.
    /// </summary>
    private AlignResult CalculateHornMath(List<string> list, Dictionary<string, MathPose> src, Dictionary<string, MathPose> refP)
    {
        Vector3 centroidSrc = Vector3.zero;
        Vector3 centroidRef = Vector3.zero;
        foreach (var name in list)
        {
            centroidSrc += src[name].C;
            centroidRef += refP[name].C;
        }
        centroidSrc /= list.Count;
        centroidRef /= list.Count;

        double sumD_src = 0, sumD_ref = 0;
        foreach (var name in list)
        {
            sumD_src += Vector3.Distance(src[name].C, centroidSrc);
            sumD_ref += Vector3.Distance(refP[name].C, centroidRef);
        }

        // Ratio of the summed distances to each centroid; e.g. a source sum of 2 and a reference
        // sum of 6 give scale 3. Near-coincident source centers fall back to 1 instead of dividing
        // by almost zero.
        float scale = (sumD_src < 1e-5) ? 1.0f : (float)(sumD_ref / sumD_src);

        // Source points are scaled before the rotation fit, so the covariance compares shapes of
        // equal size.
        Vector3 scaledCentroidSrc = centroidSrc * scale;

        float Sxx = 0, Sxy = 0, Sxz = 0;
        float Syx = 0, Syy = 0, Syz = 0;
        float Szx = 0, Szy = 0, Szz = 0;

        // Length of the orientation arrows, a fifth of the mean reference spread with a 0.1 floor;
        // e.g. a mean spread of 2 gives 0.4.
        float weightOrient = (float)(sumD_ref / list.Count) * 0.2f;
        if (weightOrient < 0.1f) weightOrient = 0.1f;

        foreach (var name in list)
        {
            Vector3 pS = (src[name].C * scale) - scaledCentroidSrc;
            Vector3 pR = refP[name].C - centroidRef;
            // Each camera contributes its center plus three points offset along its own axes, so
            // the camera frames' orientations weigh in alongside their positions.
            AddCov(pS, pR, ref Sxx, ref Sxy, ref Sxz, ref Syx, ref Syy, ref Syz, ref Szx, ref Szy, ref Szz);

            Matrix4x4 rotS = src[name].R_c2w;
            Vector3 vxS = new Vector3(rotS.m00, rotS.m10, rotS.m20) * weightOrient;
            Vector3 vyS = new Vector3(rotS.m01, rotS.m11, rotS.m21) * weightOrient;
            Vector3 vzS = new Vector3(rotS.m02, rotS.m12, rotS.m22) * weightOrient;
            // Dividing by scale here cancels the later multiplication by scale, so the source
            // arrows end up weightOrient long, like the reference ones.
            vxS /= scale; vyS /= scale; vzS /= scale;

            Matrix4x4 rotT = refP[name].R_c2w;
            Vector3 vxT = new Vector3(rotT.m00, rotT.m10, rotT.m20) * weightOrient;
            Vector3 vyT = new Vector3(rotT.m01, rotT.m11, rotT.m21) * weightOrient;
            Vector3 vzT = new Vector3(rotT.m02, rotT.m12, rotT.m22) * weightOrient;

            AddCov((src[name].C + vxS) * scale - scaledCentroidSrc, refP[name].C + vxT - centroidRef, ref Sxx, ref Sxy, ref Sxz, ref Syx, ref Syy, ref Syz, ref Szx, ref Szy, ref Szz);
            AddCov((src[name].C + vyS) * scale - scaledCentroidSrc, refP[name].C + vyT - centroidRef, ref Sxx, ref Sxy, ref Sxz, ref Syx, ref Syy, ref Syz, ref Szx, ref Szy, ref Szz);
            AddCov((src[name].C + vzS) * scale - scaledCentroidSrc, refP[name].C + vzT - centroidRef, ref Sxx, ref Sxy, ref Sxz, ref Syx, ref Syy, ref Syz, ref Szx, ref Szy, ref Szz);
        }

        // Symmetric 4x4 matrix whose eigenvector for the largest eigenvalue is the best-fit unit
        // quaternion, with the scalar part first.
        float N00 = Sxx + Syy + Szz;
        float N01 = Syz - Szy;
        float N02 = Szx - Sxz;
        float N03 = Sxy - Syx;

        float N10 = N01;
        float N11 = Sxx - Syy - Szz;
        float N12 = Syx + Sxy;
        float N13 = Szx + Sxz;

        float N20 = N02;
        float N21 = N12;
        float N22 = -Sxx + Syy - Szz;
        float N23 = Szy + Syz;

        float N30 = N03;
        float N31 = N13;
        float N32 = N23;
        float N33 = -Sxx - Syy + Szz;

        // Every row of N has an absolute sum no larger than the sum of all |S| terms, so this
        // shift makes all eigenvalues positive without changing eigenvectors. Power iteration then
        // converges toward the largest signed eigenvalue.
        float stabilizer = Mathf.Abs(Sxx) + Mathf.Abs(Syy) + Mathf.Abs(Szz) +
                           Mathf.Abs(Sxy) + Mathf.Abs(Sxz) + Mathf.Abs(Syx) +
                           Mathf.Abs(Syz) + Mathf.Abs(Szx) + Mathf.Abs(Szy) + 1.0f;
        N00 += stabilizer; N11 += stabilizer; N22 += stabilizer; N33 += stabilizer;

        // Power iteration from an equal-weight start: 500 multiply-and-normalize steps with no
        // convergence test.
        Vector4 q = new Vector4(1, 1, 1, 1).normalized;
        for(int iter = 0; iter < 500; iter++)
        {
            float x = N00 * q.x + N01 * q.y + N02 * q.z + N03 * q.w;
            float y = N10 * q.x + N11 * q.y + N12 * q.z + N13 * q.w;
            float z = N20 * q.x + N21 * q.y + N22 * q.z + N23 * q.w;
            float w = N30 * q.x + N31 * q.y + N32 * q.z + N33 * q.w;
            q = new Vector4(x, y, z, w).normalized;
        }

        // The first component is the scalar part, so q.x is passed in as w.
        Matrix4x4 R_final = QuatToMat(q.x, q.y, q.z, q.w);

        // Chosen so the scaled, rotated source centroid lands exactly on the reference centroid.
        Vector3 T_final = centroidRef - RotateVec(R_final, centroidSrc * scale);

        return new AlignResult { R = R_final, T = T_final, scale = scale };
    }

    /// <summary>
    /// Accumulates the outer product pSrc * pRef^T; each Sab sums source component a times
    /// reference component b.
    /// </summary>
    private void AddCov(Vector3 pSrc, Vector3 pRef, ref float Sxx, ref float Sxy, ref float Sxz, ref float Syx, ref float Syy, ref float Syz, ref float Szx, ref float Szy, ref float Szz)
    {
        Sxx += pSrc.x * pRef.x; Sxy += pSrc.x * pRef.y; Sxz += pSrc.x * pRef.z;
        Syx += pSrc.y * pRef.x; Syy += pSrc.y * pRef.y; Syz += pSrc.y * pRef.z;
        Szx += pSrc.z * pRef.x; Szy += pSrc.z * pRef.y; Szz += pSrc.z * pRef.z;
    }

    /// <summary>
    /// Uses only the upper-left 3x3, so any translation stored in the matrix is ignored.
    /// </summary>
    private Vector3 RotateVec(Matrix4x4 m, Vector3 v)
    {
        return new Vector3(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z
        );
    }

    /// <summary>
    /// Full 4x4 product A * B, indexed as [row, column].
    /// </summary>
    private Matrix4x4 MultiplyMat(Matrix4x4 A, Matrix4x4 B)
    {
        Matrix4x4 res = new Matrix4x4();
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                res[i, j] = A[i, 0] * B[0, j] + A[i, 1] * B[1, j] + A[i, 2] * B[2, j] + A[i, 3] * B[3, j];
        return res;
    }

    /// <summary>
    /// Builds a rotation from a unit quaternion and leaves the fourth row and column as identity.
    /// The input is not normalized here.
    /// </summary>
    private Matrix4x4 QuatToMat(float w, float x, float y, float z)
    {
        Matrix4x4 m = Matrix4x4.identity;
        m.m00 = 1 - 2*y*y - 2*z*z; m.m01 = 2*x*y - 2*z*w;     m.m02 = 2*x*z + 2*y*w;
        m.m10 = 2*x*y + 2*z*w;     m.m11 = 1 - 2*x*x - 2*z*z; m.m12 = 2*y*z - 2*x*w;
        m.m20 = 2*x*z - 2*y*w;     m.m21 = 2*y*z + 2*x*w;     m.m22 = 1 - 2*x*x - 2*y*y;
        return m;
    }

    /// <summary>
    /// Inverse of QuatToMat. It branches on the trace or the largest diagonal entry so the
    /// square-root argument stays well away from zero.
    /// </summary>
    private void MatToQuat(Matrix4x4 m, out float w, out float x, out float y, out float z)
    {
        float tr = m.m00 + m.m11 + m.m22;
        if (tr > 0)
        {
            float S = Mathf.Sqrt(tr + 1.0f) * 2; w = 0.25f * S; x = (m.m21 - m.m12) / S; y = (m.m02 - m.m20) / S; z = (m.m10 - m.m01) / S;
            return;
        }
        if (m.m00 > m.m11 && m.m00 > m.m22)
        {
            float S = Mathf.Sqrt(1.0f + m.m00 - m.m11 - m.m22) * 2; w = (m.m21 - m.m12) / S; x = 0.25f * S; y = (m.m01 + m.m10) / S; z = (m.m02 + m.m20) / S;
        }
        else if (m.m11 > m.m22)
        {
            float S = Mathf.Sqrt(1.0f + m.m11 - m.m00 - m.m22) * 2; w = (m.m02 - m.m20) / S; x = (m.m01 + m.m10) / S; y = 0.25f * S; z = (m.m12 + m.m21) / S;
        }
        else
        {
            float S = Mathf.Sqrt(1.0f + m.m22 - m.m00 - m.m11) * 2; w = (m.m10 - m.m01) / S; x = (m.m02 + m.m20) / S; y = (m.m12 + m.m21) / S; z = 0.25f * S;
        }
    }

    /// <summary>
    /// Parses COLMAP images.txt, where each image takes two lines: IMAGE_ID QW QX QY QZ TX TY TZ
    /// CAMERA_ID NAME, then its 2D observations.
    /// </summary>
    private Dictionary<string, MathPose> LoadCameraPoses(string path)
    {
        var dict = new Dictionary<string, MathPose>();
        if (!File.Exists(path)) return dict;
        using (var sr = new StreamReader(path))
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) continue;
                string[] p = line.Split(' ');
                // Fields from index 9 on are rejoined, so names containing spaces survive; lines
                // with fewer fields are skipped as nameless.
                string name = p.Length > 9 ? string.Join(" ", p.Skip(9)) : "";
                if (string.IsNullOrEmpty(name)) continue;
                try
                {
                    float qw = float.Parse(p[1], CultureInfo.InvariantCulture);
                    float qx = float.Parse(p[2], CultureInfo.InvariantCulture);
                    float qy = float.Parse(p[3], CultureInfo.InvariantCulture);
                    float qz = float.Parse(p[4], CultureInfo.InvariantCulture);
                    float tx = float.Parse(p[5], CultureInfo.InvariantCulture);
                    float ty = float.Parse(p[6], CultureInfo.InvariantCulture);
                    float tz = float.Parse(p[7], CultureInfo.InvariantCulture);

                    // The stored quaternion and translation map world to camera, so R^T is
                    // camera-to-world and the center is -R^T t.
                    Matrix4x4 Rwc = QuatToMat(qw, qx, qy, qz);
                    Matrix4x4 Rcw = Rwc.transpose;
                    Vector3 t = new Vector3(tx, ty, tz);
                    Vector3 center = RotateVec(Rcw, -t);

                    // On duplicate names the first entry wins.
                    if (!dict.ContainsKey(name))
                        dict.Add(name, new MathPose { C = center, R_c2w = Rcw });
                }
                catch { }
                // Skips the observation line that follows each parsed pose line; a parse failure
                // above is swallowed and this line still runs.
                sr.ReadLine();
            }
        }
        return dict;
    }

    /// <summary>
    /// Rewrites X Y Z (fields 1 to 3) of each point through the alignment at six decimals. The ID,
    /// color, error and track fields pass through as text, and comments and blank lines are copied.
    /// </summary>
    private void TransformPoints3D(string inPath, string outPath, AlignResult align)
    {
        if (!File.Exists(inPath)) return;
        using (StreamReader sr = new StreamReader(inPath))
        using (StreamWriter sw = new StreamWriter(outPath))
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) { sw.WriteLine(line); continue; }
                string[] p = line.Split(' ');
                if (p.Length < 3) { sw.WriteLine(line); continue; }
                float x = float.Parse(p[1], CultureInfo.InvariantCulture);
                float y = float.Parse(p[2], CultureInfo.InvariantCulture);
                float z = float.Parse(p[3], CultureInfo.InvariantCulture);
                Vector3 src = new Vector3(x, y, z);
                Vector3 trans = align.scale * RotateVec(align.R, src) + align.T;
                p[1] = trans.x.ToString("F6", CultureInfo.InvariantCulture);
                p[2] = trans.y.ToString("F6", CultureInfo.InvariantCulture);
                p[3] = trans.z.ToString("F6", CultureInfo.InvariantCulture);
                sw.WriteLine(string.Join(" ", p));
            }
        }
    }

    /// <summary>
    /// Rewrites each pose so the camera sits at the transformed center with its axes rotated by R,
    /// then copies the following observation line unchanged.
    /// </summary>
    private void TransformImages(string inPath, string outPath, AlignResult align)
    {
        if (!File.Exists(inPath)) return;
        using (StreamReader sr = new StreamReader(inPath))
        using (StreamWriter sw = new StreamWriter(outPath))
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) { sw.WriteLine(line); continue; }
                string[] p = line.Split(' ');
                float qw = float.Parse(p[1], CultureInfo.InvariantCulture);
                float qx = float.Parse(p[2], CultureInfo.InvariantCulture);
                float qy = float.Parse(p[3], CultureInfo.InvariantCulture);
                float qz = float.Parse(p[4], CultureInfo.InvariantCulture);
                float tx = float.Parse(p[5], CultureInfo.InvariantCulture);
                float ty = float.Parse(p[6], CultureInfo.InvariantCulture);
                float tz = float.Parse(p[7], CultureInfo.InvariantCulture);

                Matrix4x4 Rwc_old = QuatToMat(qw, qx, qy, qz);
                Matrix4x4 Rcw_old = Rwc_old.transpose;
                Vector3 center_old = RotateVec(Rcw_old, -new Vector3(tx, ty, tz));

                // The center moves like any other point; scale does not enter the rotation.
                Vector3 center_new = align.scale * RotateVec(align.R, center_old) + align.T;

                // The camera axes in world space rotate by R alone.
                Matrix4x4 Rcw_new = MultiplyMat(align.R, Rcw_old);

                Matrix4x4 Rwc_new = Rcw_new.transpose;

                // Converts back to the COLMAP convention: t = -R_w2c * C.
                Vector3 t_new = RotateVec(Rwc_new, -center_new);

                // The quaternion's sign may differ from the input; both signs give the same
                // rotation.
                MatToQuat(Rwc_new, out qw, out qx, out qy, out qz);

                p[1] = qw.ToString("F6", CultureInfo.InvariantCulture);
                p[2] = qx.ToString("F6", CultureInfo.InvariantCulture);
                p[3] = qy.ToString("F6", CultureInfo.InvariantCulture);
                p[4] = qz.ToString("F6", CultureInfo.InvariantCulture);

                p[5] = t_new.x.ToString("F6", CultureInfo.InvariantCulture);
                p[6] = t_new.y.ToString("F6", CultureInfo.InvariantCulture);
                p[7] = t_new.z.ToString("F6", CultureInfo.InvariantCulture);

                sw.WriteLine(string.Join(" ", p));
                string keepLine = sr.ReadLine();
                if (keepLine != null) sw.WriteLine(keepLine);
            }
        }
    }
}
