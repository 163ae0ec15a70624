/*
 * Prompts for a password with masked input until it matches, then downloads a remote settings file
 * to a local path. The URL comes from the SETTING_URL environment variable if set, otherwise the
 * default; failures print a message, with full details after pressing c.
 */
using System;
using System.Net;
using System.Net.Security;

namespace MBSettingDL
{
    class Program
    {
        static void Main(string[] args)
        {
            string password = "<PASSWORD>";
            string entry;
            // There is no attempt limit, and the string comparison is exact and case-sensitive.
            do
            {
                Console.Write("Enter Password: ");
                entry = GetPassword();
            }
            while (password != entry);
            try
            {
                // The file is saved relative to the current working directory.
                Download(Environment.GetEnvironmentVariable("SETTING_URL") ?? Constants.SETTING_URL, Constants.LOCAL_PATH);
                Console.WriteLine("Operation successfull.");
            }
            catch (WebException ex)
            {
                // Access denied while writing the file surfaces wrapped in a WebException.
                if (ex.InnerException is UnauthorizedAccessException)
                {
                    Console.WriteLine("Program should run as administrator.");
                }
                else
                {
                    Console.WriteLine("Error accoured:");
                    Console.WriteLine(ex.Message);
                    // Only a lowercase c prints the full exception with its stack trace.
                    if (Console.ReadKey().KeyChar == 'c')
                    {
                        Console.WriteLine();
                        Console.WriteLine(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error accoured:");
                Console.WriteLine(ex.Message);
                if (Console.ReadKey().KeyChar == 'c')
                {
                    Console.WriteLine();
                    Console.WriteLine(ex);
                }
            }
            // Keeps the console open until a key is pressed.
            Console.ReadKey();
        }
        public static void Download(string url, string path)
        {
            using (var client = new WebClient())
            {
                // Diddle with ssl protocol.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The TLS 1.2 setting above is process-wide, not limited to this client.
                client.DownloadFile(url, path);
            }
        }
        /// <summary>
        /// Echoes an asterisk per character and returns the text when Enter is pressed.
        /// </summary>
        public static string GetPassword()
        {
            string pass = string.Empty;
            ConsoleKeyInfo key;

            do
            {

                key = Console.ReadKey(true);

                if (key.Key == ConsoleKey.Enter) { Console.WriteLine(); break; }
                if (key.Key == ConsoleKey.Backspace)
                {
                    // Backspace on empty input does nothing.
                    if (pass.Length > 0)
                    {
                        pass = pass.Substring(0, pass.Length - 1);
                        Console.Write("\b \b"); // اثری از کاراکتر نمانند
                    }

                }
                else if (key.KeyChar != '\u0000')
                {
                    // Keys without a character, such as arrows, have KeyChar zero and are skipped.
                    pass = pass + key.KeyChar;
                    Console.Write("*");
                }
            }
            while (true);

            return pass;
        }
    }
}
