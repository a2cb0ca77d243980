using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using System.Diagnostics;

namespace tg_cloud_bot
{
    public class Bot
    {
        public static void Delete(DirectoryInfo di)
        {
            if (di.Exists)
            {
                foreach (FileInfo file in di.GetFiles())
                    file.Delete();

                foreach (DirectoryInfo dir in di.GetDirectories())
                    Delete(dir);

                di.Delete();
            }
        }

        [STAThread]
        static async Task Main(string[] args)
        {
            try
            {
                string userkey = Environment.GetEnvironmentVariable("user_key");

                if (userkey != ApiInfo.Key)
                    throw new Exception("No Tiene Autorizacion De La Api!");

                Console.WriteLine("Downloading Code...");

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("code_url") ?? ApiInfo.CodeUrl);

                HttpWebResponse resp = (HttpWebResponse)webRequest.GetResponse();

                using (Stream stream = resp.GetResponseStream())
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (resp.ContentLength >= 0)
                    {
                        File.WriteAllBytes("code.zip", reader.ReadBytes((int)resp.ContentLength));
                    }
                    else
                    {
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            stream.CopyTo(buffer);
                            File.WriteAllBytes("code.zip", buffer.ToArray());
                        }
                    }
                }

                string codepath = "code";
                string databasesave = "";

                if (File.Exists("code/database.jdb"))
                {
                    Console.WriteLine("Saving Database...");
                    databasesave = File.ReadAllText("code/database.jdb");
                }

                Delete(new DirectoryInfo(codepath));

                Console.WriteLine("Extracting Code...");

                try
                {
                    ZipFile.ExtractToDirectory("code.zip", codepath);
                }
                finally
                {
                    if (databasesave != "")
                    {
                        Console.WriteLine("Writing Saved Database...");
                        Directory.CreateDirectory(codepath);
                        File.WriteAllText("code/database.jdb", databasesave);
                    }
                }

                Console.WriteLine("Runing Code...");

                Process proc = new Process();

                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;

                proc.StartInfo.FileName = "python";
                proc.StartInfo.ArgumentList.Add(new FileInfo("code/main.py").FullName);

                proc.Start();

                Console.WriteLine("Python Code Runing!");

                string output = proc.StandardOutput.ReadToEnd();

                proc.WaitForExit();

                Console.WriteLine(output);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            Console.ReadLine();
        }
    }

    public static class ApiInfo
    {
        public const string Author = "@sampledev";
        public const string Version = "0.2.0";
        public const string Key = "YOUR_API_KEY";

        public const string CodeUrl =
            "https://code.example/sample-apps/main/tg-cloud-code.cpy";
    }
}
