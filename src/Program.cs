/*
 * Fetches a JSON listing of remote files, replaces the running executable when the listed copy
 * differs, then downloads every listed .jar into the user's .minecraft mods folder. Main calls
 * SelfUpdate first; if that swaps in a new executable, it starts it and ends this process, so the
 * mod download runs only when no update happened. Errors in the mod phase are printed, while
 * errors in SelfUpdate are not caught here.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Mod_Updater
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // When the environment variable is set it overrides the URL, and it must end with a
            // slash because the mods/ path is appended by plain concatenation.
            string githubApiUrl = Environment.GetEnvironmentVariable("MODS_UPDATER_API") ?? "https://api.github.com/repos/jalritia/Mods-Updater/contents/";

            Console.WriteLine("Mod Updater - Jalritia");

            await SelfUpdate(githubApiUrl, "Mods-Updater.exe");

            string githubRepoUrl = githubApiUrl + "mods/";

            string appDataPath = Environment.GetEnvironmentVariable("APPDATA");
            string minecraftModsFolder = Path.Combine(appDataPath, ".minecraft", "mods");

            if (!Directory.Exists(minecraftModsFolder))
            {
                Directory.CreateDirectory(minecraftModsFolder);
            }

            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("User-Agent", "MinecraftModDownloader");

                try
                {
                    string response = await client.GetStringAsync(githubRepoUrl);
                    JArray json = JArray.Parse(response);

                    Console.WriteLine("Downloading mods...");
                    Console.WriteLine();

                    foreach (var file in json)
                    {
                        // Only names ending in .jar (case-sensitive) are downloaded; other entries
                        // are skipped.
                        if (file["name"].ToString().EndsWith(".jar"))
                        {
                            string downloadUrl = file["download_url"].ToString();
                            string modName = file["name"].ToString();
                            string modFilePath = Path.Combine(minecraftModsFolder, modName);

                            // Each download is awaited before the next, so the first failure skips
                            // the remaining mods and goes to the catch.
                            await DownloadFileAsync(client, downloadUrl, modFilePath);
                            
                            Console.ForegroundColor = ConsoleColor.Green;
                            Console.Write("Downloaded");
                            Console.ResetColor();

                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.Write(" - ");
                            Console.ResetColor();
                            Console.ForegroundColor = ConsoleColor.Cyan;
                            Console.Write(modName);
                            Console.ResetColor();

                            Console.WriteLine();
                        }
                    }

                    Console.WriteLine();

                    Console.WriteLine("All mods downloaded!");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }
            }
            // Keeps the output visible for two seconds before the console closes.
            await Task.Delay(2000);
        }

        /// <summary>
        /// Matches the entry by exact, case-sensitive name; if no entry matches, it returns without
        /// changing anything.
        /// </summary>
        private static async Task SelfUpdate(string githubApiUrl, string exeName)
        {
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("User-Agent", "ModUpdater");

                string json = await client.GetStringAsync(githubApiUrl);
                JArray files = JArray.Parse(json);

                foreach (var file in files)
                {
                    if (file["name"].ToString().Equals(exeName))
                    {
                        string downloadUrl = file["download_url"].ToString();
                        string currentPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                        string tempPath = currentPath + ".new";

                        byte[] data = await client.GetByteArrayAsync(downloadUrl);
                        // A byte-for-byte match with the running file means there is nothing to
                        // update, so Main continues.
                        if (data.SequenceEqual(File.ReadAllBytes(currentPath)))
                        {
                            return;
                        }
                        File.WriteAllBytes(tempPath, data);
                        // Copies the permission bits so the new file stays executable on Unix-like
                        // systems.
                        if (!OperatingSystem.IsWindows())
                        {
                            File.SetUnixFileMode(tempPath, File.GetUnixFileMode(currentPath));
                        }
                        // A leftover .old from an earlier swap is deleted first because File.Move
                        // fails when the target exists.
                        string oldPath = currentPath + ".old";
                        if (File.Exists(oldPath))
                        {
                            File.Delete(oldPath);
                        }
                        // The running file is renamed aside rather than written over, which keeps
                        // the previous copy as a backup.
                        File.Move(currentPath, oldPath);
                        File.Move(tempPath, currentPath);

                        // Starts the new copy and exits at once, so nothing after SelfUpdate in
                        // Main runs.
                        System.Diagnostics.Process.Start(currentPath);
                        Environment.Exit(0);
                    }
                }
            }
        }
        /// <summary>
        /// Loads the whole response into memory before writing, and replaces any existing file at
        /// the path.
        /// </summary>
        private static async Task DownloadFileAsync(HttpClient client, string url, string filePath)
        {
            byte[] data = await client.GetByteArrayAsync(url);
            File.WriteAllBytes(filePath, data);
        }
    }
}
