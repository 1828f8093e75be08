/*
 * Runs the client library once against the server, user, password and computer given as arguments,
 * and prints each result. CommunicationService calls sign in, register the computer, read the file
 * location and bandwidth, and create a backup folder. EMailService is then set up with the same
 * credentials and sends password, key and report mails.
 */
using System;
using System.IO;
using System.Threading;
using DalnoVan.Service.Communication;
using DalnoVan.WebService.BAService;

namespace Example
{
    /// <summary>
    /// Plays the backup client: signs in, registers a computer and sends mails through the library.
    /// Usage: Example.exe serverUrl user password computer
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With fewer than four arguments this throws IndexOutOfRangeException before any call
            // is made.
            string url = args[0], user = args[1], password = args[2], computer = args[3];
            CommunicationService.InitCommunicationService(user, password, 10000, url, Path.GetTempPath(), false);
            Console.WriteLine("Server version: " + ServerService.Instance.Version);

            Exception exception;
            Console.WriteLine("Sign in: " + CommunicationService.TrySignIn(user, password, out exception));
            string error = null;
            // The concatenation reads error after the call, so it prints the text filled in
            // through ref, and a null prints as nothing.
            Console.WriteLine("Register " + computer + ": " + CommunicationService.TryRegisterComputer(user, password, computer, ref error) + " " + error);
            Console.WriteLine("Server file location: " + CommunicationService.GetServerFileLocation());
            RetryProcessHelper.CreateFolder("Documents", "Backup", computer);
            Console.WriteLine("Folder Backup/Documents created");
            Console.WriteLine("Bandwidth: " + CommunicationService.GetBandwidth());

            EMailService.InitService("EN", 10000, user, password, url);
            // Both handlers are attached before the sends so that their events reach the console.
            EMailService.PasswordByEMailSent += delegate { Console.WriteLine("Password mail sent"); };
            EMailService.KeyByEMailSent += delegate { Console.WriteLine("Key mail sent"); };
            EMailService.SendPasswordByEmail(user, url);
            EMailService.SendKeyByEmail(user, url);
            EMailService.SendEmailThreaded(new BackupReportInfo(), user, password,
                new string[] { "Backup started", "Backup finished" }, new DateTime[] { DateTime.Now, DateTime.Now });
            Console.WriteLine("Report mail with two log lines handed to its thread");
        }
    }
}
