/*
 * Runs the Python SMTP stub as a child process for tests and shows where its received messages
 * land. The constructor makes a fresh temp folder, walks up from the base directory to find the
 * script, and starts it with optional credentials or a token file. It then blocks until it can
 * read the port. Dispose closes stdin, waits up to five seconds before killing the process, and
 * then deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BRIDATO.Tests.Util
{
    /// <summary>
    /// Lance stubs/serveur_smtp.py (aiosmtpd) sur 127.0.0.1, port libre ; les messages reçus arrivent dans Dossier
    /// sous le nom "session-message.eml". Jetons : fichier de lignes "email jeton" acceptées en XOAUTH2.
    /// </summary>
    public sealed class ServeurSmtpTest : IDisposable
    {
        private readonly Process _process;
        public readonly string Dossier = Path.Combine(Path.GetTempPath(), "bridato_smtp_" + Guid.NewGuid().ToString("N"));
        public readonly int Port;

        public ServeurSmtpTest(string utilisateur = null, string motDePasse = null, string fichierJetons = null)
        {
            Directory.CreateDirectory(Dossier);
            string racine = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd('/') lets GetDirectoryName drop a whole folder even when the path ends with
            // a slash: '/a/b/bin/' gives '/a/b'.
            while (!File.Exists(Path.Combine(racine, "stubs", "serveur_smtp.py")))
            {
                racine = Path.GetDirectoryName(racine.TrimEnd('/'));
            }
            string arguments = $"\"{Path.Combine(racine, "stubs", "serveur_smtp.py")}\" \"{Dossier}\"";
            if (utilisateur != null) arguments += $" --utilisateur \"{utilisateur}\" --mot-de-passe \"{motDePasse}\"";
            if (fichierJetons != null) arguments += $" --jetons \"{fichierJetons}\"";
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // The script must print its port as the first stdout line; ReadLine blocks until then,
            // and int.Parse throws on anything else.
            Port = int.Parse(_process.StandardOutput.ReadLine());
        }

        /// <summary>Messages reçus, dans l'ordre d'arrivée</summary>
        public string[] Messages => Directory.GetFiles(Dossier, "*.eml").OrderBy(f => f, StringComparer.Ordinal).ToArray();

        public void Dispose()
        {
            _process.StandardInput.Close();
            if (!_process.WaitForExit(5000)) _process.Kill();
            _process.Dispose();
            Directory.Delete(Dossier, true);
        }
    }
}
