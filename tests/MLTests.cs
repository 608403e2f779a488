/*
 * Tests ML.InitModel and EvaulateModel for each task type. Model compiles a small assembly shaped
 * like the example ConsumeModel into a new folder, and InitModel is given that folder.
 * Classification answers come with a limit, and a best score that does not pass it gives
 * "Неопределено". Regression and recommendation return the model's Score as a string.
 */
using System.IO;
using Xunit;

namespace RPAUtils.Tests
{
    public class MLTests
    {
        /// <summary>
        /// The caller's snippets fill the bodies of ModelInput, ModelOutput and Predict inside the
        /// namespace nameSpace.Model.
        /// </summary>
        static string Model(string assemblyName, string nameSpace, string input, string output, string predict)
        {
            string dir = Fixtures.NewFolder();
            Fixtures.Compile(dir, assemblyName, "namespace " + nameSpace + ".Model {" +
                "public class ModelInput {" + input + "} public class ModelOutput {" + output + "}" +
                "public class ConsumeModel { public static ModelOutput Predict(ModelInput input) {" + predict + "} } }");
            return dir;
        }

        [Fact]
        public void TextClassificationOnTheExampleModelIsAnsweredAboveTheLimitOnly()
        {
            string dir = Fixtures.NewFolder();
            // The example model reads labels.tsv by a relative path, so it is copied next to the
            // DLL.
            foreach (string file in new[] { "SampleClassification.Model.dll", "labels.tsv" })
                File.Copy(file, Path.Combine(dir, file));
            var ml = new ML();
            ml.InitModel(dir, "Text classification", "{'labels': 0}");

            Assert.Equal(1, ml.ModelInitialized);
            Assert.Equal("Положительный", ml.EvaulateModel("Сайт работает хорошо", 0.5));
            Assert.Equal("Отрицательный", ml.EvaulateModel("плохо", 0.5));
            // With two words, ConsumeModel divides each label's match count by 2, so a score can
            // only be 0, 0.5 or 1. The undetermined answer means no label passed the 0.5 limit.
            Assert.Equal("Неопределено", ml.EvaulateModel("хорошо плохо", 0.5));
        }

        [Fact]
        public void DataClassificationReadsTheLabelsColumn()
        {
            string dir = Model("SampleData.Model", "SampleClassification", "public string Col0 {get;set;} public string Col2 {get;set;}",
                "public string Prediction; public float[] Score;",
                "return new ModelOutput { Prediction = input.Col2 == \"5,1\" ? \"big\" : \"small\", Score = new float[] { 0.1f, 0.9f } };");
            var ml = new ML();
            ml.InitModel(dir, "Data classification", "{'labels': 2}");

            // The model answers "big" only when Col2 is "5,1", so with 'labels': 2 the whole
            // input, comma included, must reach Col2.
            Assert.Equal("big", ml.EvaulateModel("5,1", 0.5));
            // The prediction is the same, but its best score of 0.9f does not pass a limit of 0.9.
            Assert.Equal("Неопределено", ml.EvaulateModel("5,1", 0.9));
        }

        [Fact]
        public void ImageClassificationPassesTheFileBytes()
        {
            string dir = Model("SampleImage.Model", "SampleImageClassification", "public byte[] ImageSource {get;set;}",
                "public string Prediction; public float[] Score;",
                "return new ModelOutput { Prediction = \"bytes \" + input.ImageSource.Length, Score = new float[] { 0.8f } };");
            string image = Path.Combine(dir, "picture.png");
            // These 42 zero bytes are not a valid image. The model only reports their count, so
            // EvaulateModel must pass the file's raw bytes as ImageSource.
            File.WriteAllBytes(image, new byte[42]);
            var ml = new ML();
            ml.InitModel(dir, "Image classification");

            Assert.Equal("bytes 42", ml.EvaulateModel(image, 0.5));
        }

        [Fact]
        public void RegressionAndRecommendationReturnTheScore()
        {
            string regression = Model("SampleRegression.Model", "SampleRegression", "public string Col0 {get;set;}", "public float Score;",
                "return new ModelOutput { Score = float.Parse(input.Col0) * 2 };");
            string recommendation = Model("SampleRecommendation.Model", "SampleRecommendation", "public string Col0 {get;set;} public string Col1 {get;set;}",
                "public float Score;", "return new ModelOutput { Score = input.Col0 == \"item7\" && input.Col1 == \"user3\" ? 4 : 1 };");
            var ml = new ML();
            ml.InitModel(regression, "Regression");
            // Predict doubles 21 to get 42, and the Score comes back as the string "42".
            Assert.Equal("42", ml.EvaulateModel("21"));

            // The same ML instance is re-initialised with the recommendation model. Input fields
            // go to Col0 and Col1 by position: "item7,user3" scores 4, and the swapped order
            // scores 1.
            ml.InitModel(recommendation, "Recommendation", "{'items': 0, 'users': 1}");
            Assert.Equal("4", ml.EvaulateModel("item7,user3"));
            Assert.Equal("1", ml.EvaulateModel("user3,item7"));
        }
    }
}
