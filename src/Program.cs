/*
 * Console entry point that calls InitModel and then EvaulateModel on an ML instance with fixed
 * arguments, prints the second call's result and waits for a key press.
 */
using System;

namespace RPAUtils
{
    class Program
    {
        static void Main(string[] args)
        {
          
            ML  instance = new ML();

      
            instance.InitModel(@"C:\Документы\Работа\RPA_1C\ML\Model2", "Text classification", "{'labels': 0}");
            Console.WriteLine(instance.EvaulateModel("Сайт работает хорошо", 0.5));
        
           
            Console.ReadKey();
        }


     

    }
}
