using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Newtonsoft.Json; // Assure-toi que Newtonsoft.Json est importé via NuGet/Package Manager

/// <summary>
/// Lowercases the text, splits it into words and punctuation, applies BPE merges, then maps the
/// pieces to vocabulary ids between start and end tokens.
/// </summary>
public class SimpleBPETokenizer
{
    // Dictionnaires chargés en mémoire
    private Dictionary<string, int> encoder;
    /// <summary>
    /// The key is a merges line of the form "a b". A lower value merges first.
    /// </summary>
    private Dictionary<string, int> bpeRanks;
    
    // Tokens spéciaux SD 1.5
    public int StartToken { get; private set; } = 49406;
    public int EndToken { get; private set; } = 49407;
    
    // État du tokenizer
    public bool IsReady { get; private set; } = false;

    /// <summary>
    /// Charge le tokenizer depuis le fichier vocab.json et le fichier des règles de fusion de Hugging Face.
    /// </summary>
    public void Load(string vocabPath, string mergesPath)
    {
        try
        {
            // 1. Chargement du vocabulaire (vocab.json)
            string vocabText = File.ReadAllText(vocabPath);
            encoder = JsonConvert.DeserializeObject<Dictionary<string, int>>(vocabText);

            // 2. Chargement des règles de fusion (merges)
            string[] mergesLines = File.ReadAllLines(mergesPath);
            bpeRanks = new Dictionary<string, int>();

            // On commence souvent à 1 ou 0 selon si la première ligne est un commentaire
            int rank = mergesLines[0].StartsWith("#") ? 1 : 0; 
            for (int i = rank; i < mergesLines.Length; i++)
            {
                string line = mergesLines[i].Trim();
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // The rank is the line index, so with a header the first rule gets 1. Only the
                    // relative order matters.
                    bpeRanks[line] = i; // La position dans le fichier est le rang de priorité
                }
            }

            // Stays false if any step throws, and Encode then returns arrays of zeros.
            IsReady = true;
            Debug.Log($"Tokenizer chargé : {encoder.Count} mots, {bpeRanks.Count} règles de fusion.");
        }
        catch (Exception e)
        {
            Debug.LogError("Erreur lors du chargement du Tokenizer : " + e.Message);
        }
    }

    /// <summary>
    /// Tokenise un texte en valeurs int[] paddées à 77 tokens pour SD 1.5.
    /// </summary>
    public int[] Encode(string text, int maxSequenceLength = 77)
    {
        if (!IsReady)
        {
            Debug.LogError("Tokenizer non initialisé !");
            return new int[maxSequenceLength];
        }

        text = text.ToLowerInvariant().Trim();
        
        // 1. Pré-tokenisation basique (sépare les mots et la ponctuation)
        MatchCollection wordMatches = Regex.Matches(text, @"\w+|[^\w\s]");
        List<string> tokens = new List<string>();

        foreach (Match match in wordMatches)
        {
            string word = match.Value;
            tokens.AddRange(Bpe(word));
        }

        // 2. Conversion en tokens numériques
        List<int> inputIds = new List<int>();
        inputIds.Add(StartToken);

        foreach (string token in tokens)
        {
            string tokenWithSuffix = token + "</w>";
            // Pieces missing from the vocabulary in both forms are skipped.
            if (encoder.ContainsKey(token)) // le dernier morceau d'un mot porte déjà </w>
            {
                inputIds.Add(encoder[token]);
            }
            else if (encoder.ContainsKey(tokenWithSuffix))
            {
                inputIds.Add(encoder[tokenWithSuffix]);
            }
        }

        inputIds.Add(EndToken);

        // 3. Padding ou Troncature à exactement 77 tokens pour SD 1.5
        int[] finalTokens = new int[maxSequenceLength];
        for (int i = 0; i < maxSequenceLength; i++)
        {
            if (i < inputIds.Count)
            {
                finalTokens[i] = inputIds[i];
            }
            else
            {
                finalTokens[i] = 0; // PAD_TOKEN est souvent 0 pour SD 1.5
            }
        }
        // For example, 80 ids into 77 slots keeps the first 76 and sets slot 76 to EndToken.
        if (inputIds.Count > maxSequenceLength) finalTokens[maxSequenceLength - 1] = EndToken; // la troncature garde la fin de texte

        return finalTokens;
    }

    /// <summary>
    /// Maps a word to its merged pieces joined by spaces. It is never trimmed and lives as long as
    /// the tokenizer.
    /// </summary>
    private Dictionary<string, string> cache = new Dictionary<string, string>();

    /// <summary>
    /// Logique de fusion pour découper un mot selon les règles .txt de Hugging Face.
    /// </summary>
    private List<string> Bpe(string token)
    {
        if (cache.ContainsKey(token))
        {
            // Returns a fresh list so callers cannot change the cached entry.
            return new List<string>(cache[token].Split(' '));
        }

        List<string> word = new List<string>();
        foreach (char c in token)
        {
            word.Add(c.ToString());
        }
        // Word-final symbols carry the marker in the merge rules, so pairs only match with it. The
        // regex never yields empty words, so word always has at least one symbol.
        word[word.Count - 1] += "</w>"; // marque de fin de mot, comme dans les règles de fusion

        HashSet<string> pairs = GetPairs(word);
        // Single-character words skip merging and are not cached.
        if (pairs.Count == 0)
        {
            return word;
        }

        while (true)
        {
            string bestPair = null;
            int minRank = int.MaxValue;

            foreach (string pair in pairs)
            {
                // The lowest-ranked known pair wins. Each rule has a distinct rank, so ties cannot
                // occur.
                if (bpeRanks.TryGetValue(pair, out int rank) && rank < minRank)
                {
                    minRank = rank;
                    bestPair = pair;
                }
            }

            if (bestPair == null)
            {
                break;
            }

            string[] splitPair = bestPair.Split(' ');
            string first = splitPair[0];
            string second = splitPair[1];

            List<string> newWord = new List<string>();
            int i = 0;
            while (i < word.Count)
            {
                int j = word.IndexOf(first, i);
                if (j == -1)
                {
                    for (int k = i; k < word.Count; k++)
                    {
                        newWord.Add(word[k]);
                    }
                    break;
                }

                for (int k = i; k < j; k++)
                {
                    newWord.Add(word[k]);
                }
                i = j;

                // Merge only where first is directly followed by second. For example, [l, o,
                // w</w>] with pair "l o" becomes [lo, w</w>].
                if (i < word.Count - 1 && word[i] == first && word[i + 1] == second)
                {
                    newWord.Add(first + second);
                    i += 2;
                }
                else
                {
                    newWord.Add(word[i]);
                    i++;
                }
            }

            word = newWord;
            if (word.Count == 1)
            {
                break;
            }
            pairs = GetPairs(word);
        }

        cache[token] = string.Join(" ", word);
        return word;
    }

    private HashSet<string> GetPairs(List<string> word)
    {
        HashSet<string> pairs = new HashSet<string>();
        for (int i = 0; i < word.Count - 1; i++)
        {
            pairs.Add(word[i] + " " + word[i + 1]);
        }
        return pairs;
    }
}
