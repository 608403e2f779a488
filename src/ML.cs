/*
 * Loads a generated machine-learning assembly from a folder by reflection and exposes its
 * predictions over COM as strings. InitModel must run first: it parses the column settings, loads
 * the first Sample*.dll, and creates one input object and one model object that every later
 * prediction reuses. EvaulateModel then dispatches on the stored model type to a helper. Each
 * helper writes the input into properties named "Col" plus a configured index, switches the
 * process working directory to the assembly folder around Predict, and restores it afterwards.
 * Classification helpers apply a score threshold; regression and recommendation return the raw
 * score.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System.IO;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RPAUtils
{
    [ComVisible(true)]
    [ProgId("RPAUtils.ML")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)] //позволяет обращаться к методам библиотеки динамически
    [Guid("D4657338-A012-49DF-8B3D-9BEAF66FDED3")]
    public class ML
    {
        object MLModel;
        /// <summary>
        /// Instance that Predict is invoked on; because it is dynamic, each Invoke result is
        /// dynamic too, so Score and Prediction are bound at run time.
        /// </summary>
        dynamic ConsumeModel;
        /// <summary>
        /// Single input object shared by all calls; a property set by one call keeps its value in
        /// the next.
        /// </summary>
        dynamic sampleData;
        /// <summary>
        /// Folder of the loaded assembly, used as the working directory while Predict runs.
        /// </summary>
        string assemblypath;
        Type ConsumeModelType;
        /// <summary>
        /// Raw mltype string as passed in; EvaulateModel compares it exactly, so any other value
        /// makes every evaluation return "".
        /// </summary>
        string ModelType;
        /// <summary>
        /// Zero until a successful InitModel sets it to 1; nothing resets it.
        /// </summary>
        public int ModelInitialized;
        /// <summary>
        /// Column indexes read from the settings JSON; keys left out stay 0, e.g. "{ 'labels': 3}"
        /// makes the input property Col3.
        /// </summary>
        struct ModelSettingsStruct { public int labels, items, scores, users; }
        ModelSettingsStruct ModelSettings;
        AppDomain currentDomain;
        public void InitModel(string path, string mltype = "Text classification", string settings = "{ 'labels': 0}")
        {
            // Text and data classification share one namespace, e.g. "Data classification" looks
            // up types under SampleClassification.Model.
            string Name = "";
            if (mltype == "Text classification" || mltype == "Data classification")
                Name = "Classification";
            else if (mltype == "Image classification")
                Name = "ImageClassification";
            else Name = mltype;

            // Only the first matching Sample*.dll is loaded, in whatever order the file system
            // returns them. With no match the method returns early, ModelInitialized keeps its
            // previous value, and every later call keeps the earlier model, its type and settings.
            string[] p = Directory.GetFiles(path, "Sample*.dll", SearchOption.AllDirectories);
            if (p.Length == 0) return;
            // Settings are parsed even for an mltype EvaulateModel cannot dispatch.
            ModelSettings = JsonConvert.DeserializeObject<ModelSettingsStruct>(settings);
            ModelType = mltype;
            Assembly assembly = Assembly.LoadFrom(p[0]);
            assemblypath = Path.GetDirectoryName(p[0]);
            Type ModelInput = assembly.GetType("Sample" + Name + ".Model.ModelInput");
            ConsumeModelType = assembly.GetType("Sample" + Name + ".Model.ConsumeModel");
            sampleData = Activator.CreateInstance(ModelInput);
            ConsumeModel = Activator.CreateInstance(ConsumeModelType);
            ModelInitialized = 1;
        }

        /// <summary>
        /// Input means text, an image file path, a CSV string, or "item,user" depending on the
        /// type; limit only matters for the classification types.
        /// </summary>
        public string EvaulateModel(string inputvar, double limit = 0.5)
        {
            string result = "";
            if (ModelType == "Text classification")
                result = TextClassification(inputvar, limit);
            else if (ModelType == "Image classification")
                result = ImageClassification(inputvar, limit);
            else if (ModelType == "Data classification")
                result = DataClassification(inputvar, limit);
            else if (ModelType == "Regression")
                result = Regression(inputvar, limit);
            else if (ModelType == "Recommendation")
                {
                // "42,7" gives item "42" and user "7"; parts after the second are ignored, and
                // input without a comma has no second element and throws.
                string[] inputstr = inputvar.Split(',');
                result = Recommendation(inputstr[0], inputstr[1], limit);
            }
            else result = "";
            return result;
        }

        string TextClassification(string Text, double limit = 0.5) //Text classification
        {
            // The whole text goes into the single labels column.
            sampleData.GetType().GetProperty("Col" + ModelSettings.labels.ToString()).SetValue(sampleData, Text);
            string curdir = Directory.GetCurrentDirectory();
            // Predict runs with the assembly folder as the working directory; the caller's
            // directory is put back afterwards.
            Directory.SetCurrentDirectory(assemblypath);
            MethodInfo predictionEngineMethodInfo = ConsumeModelType.GetMethod("Predict");
            Object[] args = new object[] { sampleData };
            var predictionResult = predictionEngineMethodInfo.Invoke(ConsumeModel, args);
            Directory.SetCurrentDirectory(curdir);
            // Starting at 0 means scores that are all zero or negative leave MaxScore at 0.
            double MaxScore = 0;
            for (int i = 0; i < predictionResult.Score.Length; ++i)
                if (predictionResult.Score[i] > MaxScore)
                {
                    MaxScore = (double)predictionResult.Score[i];
                }
            // Strictly greater: scores [0.2, 0.7, 0.1] give MaxScore 0.7, so limit 0.5 returns
            // Prediction but limit 0.7 returns the fixed string.
            if (MaxScore > limit)
                return predictionResult.Prediction;
            else return "Неопределено";
            
        }
        string ImageClassification(string ImageFileName, double limit = 0.5) //Image Classification
        {
            // The file is read whole and passed to the model as bytes rather than as a path.
            var imageBytes = File.ReadAllBytes(ImageFileName);
            sampleData.GetType().GetProperty("ImageSource").SetValue(sampleData, imageBytes);
            string curdir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(assemblypath);
            MethodInfo predictionEngineMethodInfo = ConsumeModelType.GetMethod("Predict");
            Object[] args = new object[] { sampleData };
            var predictionResult = predictionEngineMethodInfo.Invoke(ConsumeModel, args);
            Directory.SetCurrentDirectory(curdir);
            double MaxScore = 0;
            for (int i = 0; i < predictionResult.Score.Length; ++i)
                if (predictionResult.Score[i] > MaxScore)
                {
                    MaxScore = (double)predictionResult.Score[i];
                }
            if (MaxScore > limit)
                return predictionResult.Prediction;
            else return "Неопределено";

        }

        string DataClassification(string DataCSV, double limit = 0.5)
        {
            // The whole CSV line is placed in one column, not split into fields.
            sampleData.GetType().GetProperty("Col" + ModelSettings.labels.ToString()).SetValue(sampleData, DataCSV);
            string curdir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(assemblypath);
            MethodInfo predictionEngineMethodInfo = ConsumeModelType.GetMethod("Predict");
            Object[] args = new object[] { sampleData };
            var predictionResult = predictionEngineMethodInfo.Invoke(ConsumeModel, args);
            Directory.SetCurrentDirectory(curdir);
            double MaxScore = 0;
            for (int i = 0; i < predictionResult.Score.Length; ++i)
                if (predictionResult.Score[i] > MaxScore)
                {
                    MaxScore = (double)predictionResult.Score[i];
                }
            if (MaxScore > limit)
                return predictionResult.Prediction;
            else return "Неопределено";

        }

        string Regression(string DataCSV, double limit = 0.5) //Regression
        {
            sampleData.GetType().GetProperty("Col" + ModelSettings.labels.ToString()).SetValue(sampleData, DataCSV);
            string curdir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(assemblypath);
            MethodInfo predictionEngineMethodInfo = ConsumeModelType.GetMethod("Predict");
            Object[] args = new object[] { sampleData };
            var predictionResult = predictionEngineMethodInfo.Invoke(ConsumeModel, args);
            Directory.SetCurrentDirectory(curdir);

            // The limit is ignored here; the score comes back as text with no threshold.
            return predictionResult.Score.ToString();
        }

        string Recommendation(string item, string user, double limit = 0.5)
        {
            // With both indexes at their default of 0, the user value overwrites the item in Col0.
            sampleData.GetType().GetProperty("Col" + ModelSettings.items.ToString()).SetValue(sampleData, item);
            sampleData.GetType().GetProperty("Col" + ModelSettings.users.ToString()).SetValue(sampleData, user);
            string curdir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(assemblypath);
            MethodInfo predictionEngineMethodInfo = ConsumeModelType.GetMethod("Predict");
            Object[] args = new object[] { sampleData };
            var predictionResult = predictionEngineMethodInfo.Invoke(ConsumeModel, args);
            Directory.SetCurrentDirectory(curdir);
            return predictionResult.Score.ToString();
        }
    }
}
