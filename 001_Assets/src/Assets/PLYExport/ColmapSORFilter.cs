/*
 * Removes outlier points from a COLMAP points3D.txt. Each point's mean distance to its k nearest
 * neighbours is computed with a KD-tree, and points whose mean exceeds the global mean plus
 * stdDevMultiplier standard deviations are dropped. ApplyFilter drives the whole run: LoadPoints
 * parses the file, KdTree.Build indexes the parsed list, FindNearestDistances is queried once per
 * point, and surviving points are rewritten from their original text lines. The tree holds a
 * reference to that same list, so it must be built before any query and the list must not change
 * meanwhile.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Lit un fichier points3D.txt (COLMAP), applique un Statistical Outlier Removal (SOR)
/// pour supprimer le bruit et les flottants parasites, et sauvegarde un fichier nettoyé.
/// </summary>
public class ColmapSORFilter : MonoBehaviour
{
    [Header("Fichiers")]
    public string inputPoints3D = "C:\\Projet\\Raw\\points3D.txt";
    public string outputPoints3D = "C:\\Projet\\Raw\\points3D_Cleaned.txt";

    [Header("Paramètres SOR")]
    [Tooltip("Nombre de voisins à analyser par point (ex: 6 à 10)")]
    [Range(4, 50)]
    public int kNeighbors = 6;
    [Tooltip("Seuil de tolérance (Standard Deviation). Plus c'est bas, plus c'est agressif (ex: 1.0). Plus c'est haut, plus on garde de points (ex: 3.0).")]
    [Range(0.1f, 5.0f)]
    public float stdDevMultiplier = 1.0f;

    private struct PointData
    {
        public int id;
        public Vector3 position;
        /// <summary>
        /// Kept verbatim so colour, error and track fields are written back unchanged without being
        /// parsed.
        /// </summary>
        public string originalLine; // On conserve la ligne entière (couleurs, erreurs, tracks) pour la réécrire
    }

    [ContextMenu("Appliquer Filtre SOR")]
    public void ApplyFilter()
    {
        if (!File.Exists(inputPoints3D))
        {
            Debug.LogError("Fichier introuvable : " + inputPoints3D);
            return;
        }

        Debug.Log("Lecture du fichier points3D...");
        List<PointData> allPoints = LoadPoints(inputPoints3D);
        int totalPoints = allPoints.Count;
        
        Debug.Log($"Construction du KD-Tree pour {totalPoints} points...");
        KdTree tree = new KdTree();
        tree.Build(allPoints);

        Debug.Log("Calcul des distances moyennes (K-NN)...");
        float[] distances = new float[totalPoints];

        // Étape 1 : Trouver la distance moyenne de chaque point à ses K voisins
        for (int i = 0; i < totalPoints; i++)
        {
            // Asks for k+1 because the query point is in the tree and comes back at squared
            // distance 0; the loop starting at n=1 skips that first entry.
            List<float> nearestSqDistances = tree.FindNearestDistances(allPoints[i].position, kNeighbors + 1);
            
            double sum = 0;
            int count = 0;
            for (int n = 1; n < nearestSqDistances.Count; n++)
            {
                sum += Mathf.Sqrt(nearestSqDistances[n]);
                count++;
            }

            // A point with no neighbour found gets float.MaxValue instead of a division by zero.
            distances[i] = count > 0 ? (float)(sum / count) : float.MaxValue;
        }

        // Étape 2 : Calculer la moyenne globale et l'écart-type
        float globalMean = 0;
        foreach (float d in distances) globalMean += d;
        globalMean /= totalPoints;

        float globalVariance = 0;
        foreach (float d in distances) globalVariance += (d - globalMean) * (d - globalMean);
        // Population variance, divided by N rather than N-1.
        globalVariance /= totalPoints;
        float globalStdDev = Mathf.Sqrt(globalVariance);

        // Example: mean 0.02, std-dev 0.01 and multiplier 1.0 give threshold 0.03; a point whose
        // neighbours average 0.035 away is dropped, while one at 0.03 is kept.
        float threshold = globalMean + (stdDevMultiplier * globalStdDev);
        Debug.Log($"Stats SOR -> Moyenne: {globalMean:F4}, StdDev: {globalStdDev:F4}, Threshold: {threshold:F4}");

        // Étape 3 : Écriture du nouveau fichier avec uniquement les bons points
        Debug.Log("Écriture du fichier filtré...");
        int keptCount = 0;
        using (StreamWriter writer = new StreamWriter(outputPoints3D))
        {
            writer.WriteLine("# 3D point list with one line of data per point:");
            writer.WriteLine("# POINT3D_ID, X, Y, Z, R, G, B, ERROR, TRACK[] as (IMAGE_ID, POINT2D_IDX)");
            // Header comments are written fresh, and kept points follow in their input order.
            writer.WriteLine($"# Filtered with SOR (K={kNeighbors}, Std={stdDevMultiplier})");

            for (int i = 0; i < totalPoints; i++)
            {
                if (distances[i] <= threshold)
                {
                    writer.WriteLine(allPoints[i].originalLine);
                    keptCount++;
                }
            }
        }

        int removed = totalPoints - keptCount;
        Debug.Log($"<color=green>Terminé !</color> Points avant: {totalPoints}, Après: {keptCount}. Supprimés: {removed} ({((float)removed / totalPoints) * 100f:F1}%)");
    }

    private List<PointData> LoadPoints(string path)
    {
        var points = new List<PointData>();
        using (var reader = new StreamReader(path))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.Split(' ');
                if (parts.Length < 4) continue;

                PointData p = new PointData();
                // Lines are split on single spaces; any line whose id or coordinates fail to parse
                // is skipped by the catch rather than aborting the load.
                try {
                    p.id = int.Parse(parts[0]);
                    p.position = new Vector3(
                        float.Parse(parts[1], CultureInfo.InvariantCulture),
                        float.Parse(parts[2], CultureInfo.InvariantCulture),
                        float.Parse(parts[3], CultureInfo.InvariantCulture)
                    );
                    p.originalLine = line;
                    points.Add(p);
                } catch { continue; }
            }
        }
        return points;
    }

    /// <summary>
    /// Implémentation simple d'un KD-Tree statique adapté à Unity/COLMAP.
    /// </summary>
    private class KdTree
    {
        private class KdNode
        {
            public int pointIndex; // Index dans la liste originale allPoints
            public int axis;
            public KdNode left, right;
        }

        private KdNode root;
        private List<PointData> points;

        public void Build(List<PointData> pointsInput)
        {
            points = pointsInput;
            // Sorts indices, not the points list, so allPoints keeps its order and its positions
            // still match the distances array.
            int[] indices = new int[points.Count];
            for (int i = 0; i < points.Count; i++) indices[i] = i;

            root = BuildRecursive(indices, 0, indices.Length, 0);
        }

        private KdNode BuildRecursive(int[] indices, int start, int end, int depth)
        {
            if (end <= start) return null;

            int axis = depth % 3; // 0: X, 1: Y, 2: Z
            // Example: the range [0,5) gives mid 2 after sorting on the axis; indices 0-1 build
            // the left subtree and 3-4 the right, with the median as this node.
            int mid = (start + end) / 2;

            // Trier les indices le long de l'axe courant pour obtenir la médiane
            System.Array.Sort(indices, start, end - start, new AxisComparer(points, axis));
            
            return new KdNode
            {
                pointIndex = indices[mid],
                axis = axis,
                left = BuildRecursive(indices, start, mid, depth + 1),
                right = BuildRecursive(indices, mid + 1, end, depth + 1)
            };
        }

        /// <summary>
        /// Trouve les K plus petites distances au carré pour le point cible.
        /// (La première distance sera 0, correspondant au point lui-même).
        /// </summary>
        public List<float> FindNearestDistances(Vector3 target, int k)
        {
            List<float> nearestSq = new List<float>();
            SearchRecursive(root, target, k, nearestSq);
            return nearestSq;
        }

        private void SearchRecursive(KdNode node, Vector3 target, int k, List<float> nearestSq)
        {
            if (node == null) return;

            Vector3 p = points[node.pointIndex].position;
            float distSq = (p - target).sqrMagnitude;

            AddToNearest(nearestSq, distSq, k);

            float diff = 0;
            if (node.axis == 0) diff = target.x - p.x;
            else if (node.axis == 1) diff = target.y - p.y;
            else diff = target.z - p.z;

            // diff ≤ 0 puts the target on the lower side of the split plane, where the sorted left
            // range lies, so that branch is searched first to fill the list with close candidates.
            KdNode closeBranch = diff <= 0 ? node.left : node.right;
            KdNode farBranch = diff <= 0 ? node.right : node.left;

            SearchRecursive(closeBranch, target, k, nearestSq);

            float currentMaxDist = nearestSq.Count < k ? float.MaxValue : nearestSq[nearestSq.Count - 1];
            // diff² is the squared distance from the target to the split plane. The far side can
            // only hold a closer point if that value is below the current k-th best squared
            // distance, and the far side is always searched while fewer than k distances are
            // found.
            if (diff * diff < currentMaxDist)
            {
                SearchRecursive(farBranch, target, k, nearestSq);
            }
        }

        // Insertion simplifiée pour maintenir une liste triée de taille <= k
        private void AddToNearest(List<float> list, float val, int maxK)
        {
            // The list stays sorted ascending, so a negative BinarySearch result complemented
            // gives the insertion point, and equal values insert at the match. Dropping the last
            // entry keeps only the k smallest, whose last element is the k-th best used for
            // pruning.
            int index = list.BinarySearch(val);
            if (index < 0) index = ~index;
            
            list.Insert(index, val);
            if (list.Count > maxK) list.RemoveAt(list.Count - 1);
        }

        private class AxisComparer : IComparer<int>
        {
            private List<PointData> _pts;
            private int _axis;
            public AxisComparer(List<PointData> pts, int axis) { _pts = pts; _axis = axis; }
            public int Compare(int a, int b)
            {
                // Picks x, y or z by axis; Array.Sort uses this to order an index range by that
                // coordinate.
                float valA = _axis == 0 ? _pts[a].position.x : (_axis == 1 ? _pts[a].position.y : _pts[a].position.z);
                float valB = _axis == 0 ? _pts[b].position.x : (_axis == 1 ? _pts[b].position.y : _pts[b].position.z);
                return valA.CompareTo(valB);
            }
        }
    }
}
