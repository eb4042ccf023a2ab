using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CECommon;
using CECommon.Structures;
using Newtonsoft.Json;

namespace CEActRecognition
{
    public class Application
    {
        private static string processPrefix;

        static void Main(string[] args)
        {
            processPrefix = "P" + args[5] + ": ";

            CancellationTokenSource tokenSource = new();
            CancellationToken cancellationToken = tokenSource.Token;

            Aspose.BarCode.License lic = new Aspose.BarCode.License();
            Aspose.Pdf.License lic2 = new Aspose.Pdf.License();
            lic.SetLicense("Aspose.Total.NET.lic");
            lic2.SetLicense("Aspose.Total.NET.lic");

            string sourceFile = args[0]; //document source path
            bool isTemp = Path.GetFileName(sourceFile).Contains("_temp");
            List<int> pages = [.. args[4].Split('|').Select(p => int.Parse(p))];

            Recognizer recognizer = new Recognizer(new ConsoleProgress<ProgressMessage>(data =>
            {
                SendMessage(data);
            }), int.Parse(args[2]), cancellationToken);//init the recognizer class

            CECommon.Structures.OcrResult ocrResult = null;

            switch ((Actions)int.Parse(args[3]))//check what method to run
            {
                case Actions.CreateTextPdf:
                    {
                        CEActRecognition.Settings.OcrSettings ocrSettings = ObjectXmlSerializer.DeSerializeObjectFromFile<CEActRecognition.Settings.OcrSettings>(args[1]);
                        Console.WriteLine("RESULT:" + recognizer.CreateSearchablePdf(sourceFile, ocrSettings));
                    }
                    break;

                case Actions.GetOcr:
                    {
                        CEActRecognition.Settings.OcrSettings ocrSettings = ObjectXmlSerializer.DeSerializeObjectFromFile<CEActRecognition.Settings.OcrSettings>(args[1]);
                        ocrSettings.OcrEngineSettings.MaxProcessors = 1;
                        ocrResult = recognizer.PerformOcr(sourceFile, ocrSettings, pages, null, new WorkflowDocument(sourceFile, new Medium { FileName = sourceFile }), true).First();
                    }
                    break;

                case Actions.GetBarcode:
                    {
                        CEActRecognition.Settings.BarcodeSettings barcodeSettings = ObjectXmlSerializer.DeSerializeObjectFromFile<CEActRecognition.Settings.BarcodeSettings>(args[1]);
                        barcodeSettings.BarcodeEngineSettings.Types.RemoveAt(0);
                        barcodeSettings.BarcodeEngineSettings.MaxProcessors = 1;
                        ocrResult = recognizer.PerformBarcode(sourceFile, barcodeSettings, pages, null, new WorkflowDocument(sourceFile, new Medium { FileName = sourceFile })).First();
                    }
                    break;
            }

            JsonSerializer jsonSerializer = new JsonSerializer
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                ContractResolver = new WritablePropertiesOnlyResolver(),
                TypeNameHandling = TypeNameHandling.Auto,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };

            if (isTemp)
            {
                using (FileStream fs = new FileStream(sourceFile + ".orf", FileMode.Create, FileAccess.Write, FileShare.None))
                using (StreamWriter sw = new StreamWriter(fs))
                using (JsonTextWriter jw = new JsonTextWriter(sw))
                {
                    jsonSerializer.Serialize(jw, ocrResult);
                }

                File.Delete(sourceFile);
            }
            else
            {
                using (FileStream fs = new FileStream(sourceFile + "_temp" + (int.Parse(args[5])).ToString() + (Path.GetExtension(sourceFile).Equals(".pdf") ? ".pdf" : "") + ".orf", FileMode.Create, FileAccess.Write, FileShare.None))
                using (StreamWriter sw = new StreamWriter(fs))
                using (JsonTextWriter jw = new JsonTextWriter(sw))
                {
                    jsonSerializer.Serialize(jw, ocrResult);
                }
            }

            if (Path.GetExtension(args[1]).Equals(".xml", StringComparison.InvariantCultureIgnoreCase))
            {
                File.Delete(args[1]);
            }
        }

        private static void SendMessage(ProgressMessage message)
        {
            switch (message.Type)
            {
                case ProgressTypes.Information:
                    Console.WriteLine("MSG:" + processPrefix + message.Text);
                    break;

                case ProgressTypes.InformationBlocking:
                    Console.WriteLine("BLOCK:" + processPrefix + message.Text);
                    break;

                case ProgressTypes.Error:
                    Console.WriteLine("ERR:" + processPrefix + message.Text);
                    break;

                case ProgressTypes.Debug:
                    Console.WriteLine("INF:" + processPrefix + message.Text);
                    break;

                default:
                    throw new Exception("Unhandled process message type: " + message.Type.ToString());
            }
        }
    }
}
