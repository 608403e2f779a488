// Example text-classification model of the shape ML.NET Model Builder generates, without ML.NET:
// each label scores the share of the input's words that its line in labels.tsv lists.
using System;
using System.IO;
using System.Linq;

namespace SampleClassification.Model
{
    public class ModelInput
    {
        public string Col0 { get; set; }
    }

    public class ModelOutput
    {
        public string Prediction { get; set; }
        public float[] Score { get; set; }
    }

    public class ConsumeModel
    {
        // Relative, as in a generated model: the caller runs Predict in the model's folder.
        const string LabelsPath = "labels.tsv";

        public static ModelOutput Predict(ModelInput input)
        {
            string[][] labels = File.ReadAllLines(LabelsPath).Select(l => l.Split('\t')).ToArray();
            string[] words = input.Col0.ToLowerInvariant().Split(new[] { ' ', ',', '.', '!', '?' }, StringSplitOptions.RemoveEmptyEntries);
            float[] score = labels.Select(l => words.Count(w => l[1].Split(' ').Contains(w)) / (float)Math.Max(words.Length, 1)).ToArray();
            return new ModelOutput { Prediction = labels[Array.IndexOf(score, score.Max())][0], Score = score };
        }
    }
}
