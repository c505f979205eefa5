using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace BRIDATO.Util
{
	/// <summary>
	/// Utilitaire de gestion de services
	/// </summary>
	public class BRIDATOOutilsService
    {
		/// <summary>
		/// Récupère les informations d'un ensemble de services Windows
		/// </summary>
		/// <typeparam name="T">Type de service à récupérer</typeparam>
		/// <param name="nomExe">Nom de l'exe du service. Null si on prend tous les services</param>
		/// <returns></returns>
		public ICollection<T> RecupererServices<T>(string nomExe = null) where T : BRIDATOServiceInfo, new()
		{
			List<T> services = new List<T>();

			string requeteSQL = "SELECT * FROM Win32_Service";

			if (!string.IsNullOrEmpty(nomExe))
			{
				// Backslashes are doubled and single quotes escaped so the name cannot end the WQL
				// string literal. Lowercasing does not change the match, since WQL LIKE is not
				// case sensitive.
				string nomExeEchappe = nomExe.ToLowerInvariant().Replace("\\", "\\\\").Replace("'", "\\'");
				// The pattern matches any path containing "<name>.exe". For example "mysqld" also
				// matches "C:\x\mysqld.exe --defaults-file=...".
				requeteSQL += " WHERE PathName LIKE '%" + nomExeEchappe + ".exe%'";
			}

			ManagementObjectSearcher searcher = new ManagementObjectSearcher(requeteSQL);
			foreach (ManagementObject serviceObj in searcher.Get())
			{
				// The new() constraint lets each result be built empty and then filled from the
				// WMI object.
				T serviceInfo = new T();
				serviceInfo.RecupererServiceInfo(serviceObj);
				services.Add(serviceInfo);
			}

			return services;
		}

		/// <summary>
		/// Crée un nouveau service Windows
		/// </summary>
		/// <param name="nom">Nom du service</param>
		/// <param name="nomAffichage">Nom affiché pour le service</param>
		/// <param name="cheminExecutable">Chemin vers l'exe du service</param>
		/// <param name="nomUtilisateur">Nom d'utilisateur ("nt authority\system" pour utilisateur système local)/</param>
		/// <param name="motDePasseUtilisateur">Mot de passe pour l'utilisateur</param>
		/// <returns>Le StreamReader pour lire la sortie de la commande si redirigerSortie est à true, null si non</returns>
		public StreamReader CreerService(string nom, string nomAffichage, string cheminExecutable, 
			string nomUtilisateur = null, string motDePasseUtilisateur = null, bool redirigerSortie = false)
		{
			StreamReader sortieCommande = null;

			Process newService = PreparerCommandeSC(redirigerSortie);

			// Embedded double quotes are backslash-escaped so the whole binPath stays one quoted
			// argument for sc.exe.
			cheminExecutable = cheminExecutable.Replace("\"", "\\\"");

			// sc.exe expects each "key=" to be followed by a space before its value, as in "start=
			// auto". Each value is quoted so that its spaces do not split it into several arguments.
			newService.StartInfo.Arguments = "create " + ArgumentSC(nom) + " DisplayName= " + ArgumentSC(nomAffichage) +
											" type= own start= auto error= normal binPath= \"" + cheminExecutable + "\"";

			if (!string.IsNullOrEmpty(nomUtilisateur))
			{
				// When no account is given, obj= is left out and sc.exe applies its own default
				// account.
				newService.StartInfo.Arguments += " obj= " + ArgumentSC(nomUtilisateur);
			}

			if (!string.IsNullOrEmpty(motDePasseUtilisateur))
			{
				newService.StartInfo.Arguments += " password= " + ArgumentSC(motDePasseUtilisateur);
			}


			try
			{
				newService.Start();
				// Waiting for exit means the service is registered, or the command has failed,
				// before the method returns.
				newService.WaitForExit();
			}
			catch (Exception ex)
			{
				// Only a failure to launch sc.exe reaches this catch. A non-zero exit code from
				// sc.exe is checked below.
				throw new BRIDATOException("Le service " + nom + " n'a pas pu être créé : " + ex.Message);
			}
			// sc.exe signale un échec (service déjà existant, droits manquants...) par un code de sortie non nul
			if (newService.ExitCode != 0)
			{
				throw new BRIDATOException("Le service " + nom + " n'a pas pu être créé : code de sortie " + newService.ExitCode);
			}

			// Ne stocker la sortie de la commande que si on l'a demandée
			if (redirigerSortie)
			{ 
				// Ne pas closer le processus sinon la valeur retournée sera null
				sortieCommande = newService.StandardOutput;
			}

			return sortieCommande;

		}

		/// <summary>
		/// Démarre un service Windows
		/// </summary>
		/// <param name="nomService">Nom du service</param>
		/// <param name="timeoutEnSecondes">Temps max autorisé pour démarrer le service</param>
		/// <returns>True pour un démarrage réussi dans le temps imparti, false pour un timeout</returns>
		public bool DemarrerService(string nomService, double timeoutEnSecondes = 60)
		{
			bool demarrageReussi = true;
			// The controller is not disposed here.
			ServiceController service = new ServiceController(nomService);
			try
			{
				service.Start();
				service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeoutEnSecondes));
			}
			catch
			{
				// Every exception, including a service that is unknown or already running, gives
				// false, not only a timeout.
				demarrageReussi = false;
			}

			return demarrageReussi;
		}

		/// <summary>
		/// Arrête un service Windows
		/// </summary>
		/// <param name="nomService">Nom du service</param>
		/// <param name="timeoutEnSecondes">Temps max autorisé pour arrêter le service</param>
		/// <returns>True pour un arrêt réussi dans le temps imparti, false pour un timeout</returns>
		public bool ArreterService(string nomService, double timeoutEnSecondes = 60)
		{
			bool arretReussi = true;
			ServiceController service = new ServiceController(nomService);
			try
			{
				service.Stop();
				service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutEnSecondes));
			}
			catch
			{
				// Every exception, including a service that is already stopped, gives false, not
				// only a timeout.
				arretReussi = false;
			}

			return arretReussi;
		}

		/// <summary>
		/// Supprime un service Windows
		/// </summary>
		/// <param name="nom">Nom du service à supprimer</param>
		/// <returns>Le StreamReader pour lire la sortie de la commande si redirigerSortie est à true, null si non</returns>
		public StreamReader SupprimerService(string nom, bool redirigerSortie = false)
		{
			StreamReader sortieCommande = null;

			Process existingCmd = PreparerCommandeSC(redirigerSortie);
			// The name is quoted, so a name containing spaces stays one argument.
			existingCmd.StartInfo.Arguments = "delete " + ArgumentSC(nom);

			try
			{
				existingCmd.Start();
				existingCmd.WaitForExit();
			}
			catch (Exception ex)
			{
				throw new BRIDATOException("Le service " + nom + " n'a pas pu être supprimé : " + ex.Message);
			}
			if (existingCmd.ExitCode != 0)
			{
				throw new BRIDATOException("Le service " + nom + " n'a pas pu être supprimé : code de sortie " + existingCmd.ExitCode);
			}

			// Ne stocker la sortie de la commande que si on l'a demandée
			if (redirigerSortie)
			{
				// Ne pas closer le processus sinon la valeur retournée sera null
				sortieCommande = existingCmd.StandardOutput;
			}

			return sortieCommande;

		}


		/// <summary>
		/// Prépare le processus sc.exe en vue de la création, suppression etc... d'un service Windows
		/// </summary>
		/// <param name="redirigerSortie">True pour rediriger la sortie de la commande sinon false</param>
		/// <param name="windowStyle">Style de la fenêtre de commande (caché ou intégré)</param>
		/// <returns></returns>
		private Process PreparerCommandeSC(bool redirigerSortie = false, ProcessWindowStyle windowStyle = ProcessWindowStyle.Hidden)
		{
			Process scCommand = new Process();
			scCommand.StartInfo = new ProcessStartInfo
			{
				FileName = "sc.exe",
				UseShellExecute = false,
				RedirectStandardOutput = redirigerSortie,
				WindowStyle = windowStyle
			};

			return scCommand;
		}

		/// <summary>
		/// Met une valeur entre guillemets pour que sc.exe la lise comme un seul argument
		/// </summary>
		/// <param name="valeur">Valeur (nom, nom affiché, compte, mot de passe...)</param>
		/// <returns>La valeur entre guillemets, ses " échappés et les \ qui les précèdent (ou qui la terminent) doublés</returns>
		private static string ArgumentSC(string valeur)
		{
			string valeurEchappee = Regex.Replace(valeur, @"(\\*)""", @"$1$1\""");
			return "\"" + Regex.Replace(valeurEchappee, @"(\\+)$", "$1$1") + "\"";
		}

	}
}
