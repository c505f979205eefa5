using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;

namespace BRIDATO.Util
{
	/// <summary>
	/// Classe de base pour les informations d'un service Windows
	/// </summary>
	public abstract class BRIDATOServiceInfo
	{
		/// <summary>
		/// Nom du service
		/// </summary>
		public string Nom { get; set; }

		/// <summary>
		/// Mode de démarrage du service (Manuel, Auto, Désactivé)
		/// </summary>
		public string ModeDemarrage { get; set; }

		/// <summary>
		/// Détermine si le service est démarré
		/// </summary>
		public bool? EstDemarre { get; set; }

		/// <summary>
		/// Détermine si le service est en démarrage reporté
		/// </summary>
		public bool? EstDemarrageRetarde { get; set; }

		/// <summary>
		/// Description du service
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Ligne de commande lancée par le service
		/// </summary>
		public string LigneCommande { get; set; }

		/// <summary>
		/// Type du service (Win32 Share, Win32 OwnProcess, etc...)
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// Etat du service (Running, Stopped, etc...)
		/// </summary>
		public string Etat { get; set; }

		/// <summary>
		/// Constructeur
		/// </summary>
		public BRIDATOServiceInfo() { }

		/// <summary>
		/// Méthode permettant de récupérer les informations sur un service
		/// </summary>
		/// <param name="nomService">Nom du service</param>
		public virtual void RecupererServiceInfo(string nomService)
		{
			// Escaping keeps the name from breaking out of the quoted key in the WMI object path.
			string nomServiceEchappe = nomService?.Replace("\\", "\\\\").Replace("'", "\\'");
			ManagementObject serviceObj = new ManagementObject("Win32_Service.Name='" + nomServiceEchappe + "'");
			// Get() loads the properties from WMI and throws if no service with this name exists.
			serviceObj.Get();

			InternalRecupererServiceInfo(serviceObj);
		}

		/// <summary>
		/// Méthode permettant de récupérer les informations sur un service
		/// </summary>
		/// <param name="serviceObj">Un objet ManagementBaseObject représentant le service</param>
		public virtual void RecupererServiceInfo(ManagementBaseObject serviceObj)
		{
			InternalRecupererServiceInfo(serviceObj);
		}

		/// <summary>
		/// Méthode permettant de récupérer les informations communes aux services
		/// </summary>
		/// <param name="serviceObj"></param>
		private void InternalRecupererServiceInfo(ManagementBaseObject serviceObj)
		{
			Nom = serviceObj["Name"] as string;
			ModeDemarrage = serviceObj["StartMode"] as string;
			// "as bool?" gives null when the property is missing, so EstDemarre and
			// EstDemarrageRetarde can stay null.
			EstDemarre = serviceObj["Started"] as bool?;
			// This property may be absent on some Windows versions, and then the value stays null.
			EstDemarrageRetarde = serviceObj["DelayedAutoStart"] as bool?;
			Description = serviceObj["Description"] as string;
			LigneCommande = serviceObj["PathName"] as string;
			Type = serviceObj["ServiceType"] as string;
			Etat = serviceObj["State"] as string;
		}
	}

	/// <summary>
	/// Classe représentant les informations sur un service MySQL
	/// </summary>
	public class BRIDATOServiceInfoMySQL : BRIDATOServiceInfo
	{
		/// <summary>
		/// Chemin de la base (basedir dans my.ini)
		/// </summary>
		public string CheminBase { get; set; }

		/// <summary>
		/// Chemin de l'exécutable du service
		/// </summary>
		public string CheminExecutable { get; set; }

		/// <summary>
		/// Chemin du fichier de configuration pour le service
		/// </summary>
		public string CheminFichierConfig { get; set; }

		/// <summary>
		/// Port sur lequel est bindé le service
		/// </summary>
		public int Port { get; set; }

		/// <summary>
		/// Chemin du répertoire des données du service (datadir dans my.ini)
		/// </summary>
		public string CheminRepertoireDonnees { get; set; }

		/// <summary>
		/// Nombre max de connexions simultanées sur le service (max_connections dans my.ini)
		/// </summary>
		public int MaxConnection { get; set; }

		/// <summary>
		/// Taille max autorisée pour les paquets (max_allowed_packet dans my.ini)
		/// </summary>
		public string MaxAllowedPacket { get; set; }

		/// <summary>
		/// Nombre de fichiers de logs InnoDB en groupe (innodb_log_files_in_group dans my.ini)
		/// </summary>
		public int LogFileInGroup { get; set; }

		/// <summary>
		/// Chemin maison du groupe de fichiers de log InnoDB
		/// (ce chemin relate la racine du disque de données, sauf si le chemin est absolu)
		/// (innodb_log_group_home_dir dans my.ini)
		/// </summary>
		public string LogGroupHome { get; set; }

		/// <summary>
		/// Chemin maison du disque de données InnoDB
		/// (ce chemin relate la racine du disque de données, sauf si le chemin est absolu)
		/// (innodb_data_home_dir dans my.ini)
		/// </summary>
		public string DataFilePath { get; set; }

		/// <summary>
		/// Version de l'installeur utilisée pour l'installation de la base (BRIDATO dans my.ini)
		/// </summary>
		public string VersionInstalleur { get; set; }

		/// <summary>
		/// Indique si le moteur de gestion des BDD InnoDB n'est PAS activé
		/// </summary>
		public bool SkipInnoDb { get; set; }

		/// <summary>
		/// Indique si le moteur InnoDB est configuré pour utiliser un fichier de données par table
		/// (innodb_file_per_table dans my.ini car sur mariadb elle est de la forme : 
		/// innodb_file_per_table = 1 et sur mysql off ou on)
		/// </summary>
		public bool OneFilePerTable { get; set; }

		/// <summary>
		/// Version du serveur
		/// </summary>
		public string Version { get; set; }

		/// <summary>
		/// Nom du binaire (mysqld.exe, mariadbd.exe, etc...)
		/// </summary>
		public string NomBinaire { get; set; }

		/// <summary>
		/// Indique si la base est un MariaDB
		/// </summary>
		public bool EstMariaDb { get; set; }

		/// <summary>
		/// Constructeur
		/// </summary>
		public BRIDATOServiceInfoMySQL() : base() { }

		/// <summary>
		/// Méthode permettant de récupérer les informations sur un service
		/// </summary>
		/// <param name="serviceObj">Un objet ManagementBaseObject représentant le service</param>
		public override void RecupererServiceInfo(ManagementBaseObject serviceObj)
		{
			// The base fields, and LigneCommande in particular, must be filled first because the
			// parsing below depends on them.
			base.RecupererServiceInfo(serviceObj);

			InternalRecupererServiceInfo();
		}

		/// <summary>
		/// Méthode permettant de récupérer les informations sur un service
		/// </summary>
		/// <param name="nomService">Nom du service</param>
		public override void RecupererServiceInfo(string nomService)
		{
			base.RecupererServiceInfo(nomService);

			InternalRecupererServiceInfo();
		}

		/// <summary>
		/// Méthode permettant de récupérer les informations communes aux services
		/// </summary>
		private void InternalRecupererServiceInfo()
		{
			// Essayer de parser le nom du binaire et le chemin de base dans la ligne de commande
			// Le file-config pourrait se trouver aussi dans la ligne de commande
			string nomFichierConfSeparateur = "--defaults-file";
			// The "-FILE" search is case-insensitive, so it also matches a "--defaults-file" that
			// was missed above. It can also match other text that contains "-file".
			string nomFichierIniSeparateur = "-FILE";

			// Commencer par voir si on a un fichier ini passé en ligne de commande
			int positionFichierConfiguration = LigneCommande.IndexOf(nomFichierConfSeparateur, StringComparison.OrdinalIgnoreCase);
			// Si la ligne de commande ne le contient pas essayer avec le nom windows du fichier de conf
			string nomFichierConfLigneCommande = nomFichierConfSeparateur;
			if (positionFichierConfiguration == -1)
			{ 
				// When neither marker is present, the position stays -1 and the default
				// configuration search is used.
				positionFichierConfiguration = LigneCommande.IndexOf(nomFichierIniSeparateur, StringComparison.OrdinalIgnoreCase);
				nomFichierConfLigneCommande = nomFichierIniSeparateur;
			}

			// A marker at position 0 gives no executable prefix, so the whole line is used as the
			// path instead.
			if (positionFichierConfiguration > 0)
			{
				// The executable is everything before the marker, with spaces trimmed, up to the
				// closing quote of a quoted path.
				// Example: "\"C:\\m\\bin\\mysqld.exe\" --defaults-file=..." gives
				// C:\m\bin\mysqld.exe.
				CheminExecutable = LigneCommande.Substring(0, positionFichierConfiguration).TrimStart(' ', '"').Split('"')[0].TrimEnd(' ');
			}
			else
			{
				CheminExecutable = LigneCommande.TrimStart(' ', '"').Split('"')[0].TrimEnd(' ');
			}

			// The base directory is the text before the first "\bin". Example: C:\m\bin\mysqld.exe
			// gives C:\m.
			int positionBin = CheminExecutable.IndexOf("\\bin", StringComparison.OrdinalIgnoreCase);
			if (positionBin != -1)
			{
				CheminBase = CheminExecutable.Substring(0, positionBin);
			}
			else
			{
				CheminBase = Path.GetDirectoryName(CheminExecutable);
			}

			// Si le nom du fichier de conf se trouve sur la ligne de commande, lire à partir de celui-ci
			if (positionFichierConfiguration != -1)
			{
				// Removing "marker=" (whatever its case) and trimming leaves the path, possibly
				// followed by more arguments. A marker followed by a space instead of "=" is not
				// removed.
				string valeurConfig = Regex.Replace(LigneCommande.Substring(positionFichierConfiguration),
					Regex.Escape(nomFichierConfLigneCommande) + "=", "", RegexOptions.IgnoreCase);
				string cheminNomConfig = valeurConfig.Trim(' ', '"');
				// The path is quoted when its argument starts with a quote ("--defaults-file=...")
				// or its value does (--defaults-file="...").
				bool bEntreGuillemets = LigneCommande[LigneCommande.LastIndexOf(' ', positionFichierConfiguration) + 1] == '"'
					|| valeurConfig.TrimStart(' ').StartsWith("\"");

				CheminFichierConfig = "";
				// The copy stops at the closing quote of a quoted path, or at the space that ends an
				// unquoted one, which cuts off the arguments that follow, such as the service name.
				foreach (char c in cheminNomConfig)
				{
					if (c == '"' || (c == ' ' && !bEntreGuillemets))
					{
						break;
					}
					else
					{
						CheminFichierConfig += c;
					}
				}
				CheminFichierConfig = CheminFichierConfig.Trim();
			}
			else
			{
				CheminFichierConfig = RecupererCheminFichierConfigurationParDefaut();
			}

			// Essayer de lire les informations du fichier ini
			if (!string.IsNullOrEmpty(CheminFichierConfig) && File.Exists(CheminFichierConfig))
			{
				BRIDATOFichierIni iniConfiguration = new BRIDATOFichierIni(CheminFichierConfig);

				// The basedir value from the ini overrides the one taken from the command line.
				// The command-line value remains the fallback.
				CheminBase = iniConfiguration.GetSetting("mysqld", "basedir", CheminBase);

				// Essayer de convertir le nombre max de connexions, le port et le nb de disques
				if (int.TryParse(iniConfiguration.GetSetting("mysqld", "port", "3306"), out int port))
				{
					Port = port;
				}
				else
				{
					Port = 3306;
				}

				CheminRepertoireDonnees = iniConfiguration.GetSetting("mysqld", "datadir", string.Empty);

				// If max_connections is missing or not a number, the value is 2000.
				if (int.TryParse(iniConfiguration.GetSetting("mysqld", "max_connections", "2000"), out int maxconnection))
				{
					MaxConnection = maxconnection;
				}
				else
				{
					MaxConnection = 2000;
				}

				MaxAllowedPacket = iniConfiguration.GetSetting("mysqld", "max_allowed_packet", "30M");

				if (int.TryParse(iniConfiguration.GetSetting("mysqld", "innodb_log_files_in_group", "2"), out int logFileGroup))
				{
					LogFileInGroup = logFileGroup;
				}
				else
				{
					LogFileInGroup = 2;
				}

				LogGroupHome = iniConfiguration.GetSetting("mysqld", "innodb_log_group_home_dir", string.Empty);
				DataFilePath = iniConfiguration.GetSetting("mysqld", "innodb_data_home_dir", string.Empty);

				VersionInstalleur = iniConfiguration.GetSetting("BRIDATO", "Version", string.Empty);

				SkipInnoDb = false;
				OneFilePerTable = false;

				// On fait une lecture "manuelle" des lignes du fichier ini puisqu'il peut exister des duplicates de clefs
				// et pour l'instant nous n'avons pas besoin des valeurs des settings, seulement si la clef existe
				try
				{
					// The raw lines are read again so that presence is detected even when keys are
					// duplicated. Only key presence is tested, so "innodb_file_per_table=0" or a
					// commented line still sets true.
					string[] lines = File.ReadAllLines(CheminFichierConfig);
					foreach (string line in lines)
					{
						string ligneMinus = line.Trim().ToLower();
						// The comparison is exact after trimming and lowercasing, so
						// "skip-innodb=1" is not detected.
						if (ligneMinus.Equals("skip-innodb"))
						{
							SkipInnoDb = true;
						}
						if (ligneMinus.Contains("innodb_file_per_table"))
						{
							OneFilePerTable = true;
						}
					}
				}
				catch
				{ 
					// Ne rien faire, les logs n'auront pas les info lues à partir du fichier ini
				}
			}

			// Version and NomBinaire stay null when the executable path does not point to an
			// existing file.
			if (File.Exists(CheminExecutable))
			{ 
				Version = FileVersionInfo.GetVersionInfo(CheminExecutable).FileVersion;
				NomBinaire = Path.GetFileName(CheminExecutable);
			}

			// Essayer de deviner si la base est une MariaDB : présence du plugin ha_spider
			EstMariaDb = !string.IsNullOrEmpty(CheminBase) && File.Exists(Path.Combine(CheminBase, "lib\\plugin\\ha_spider.dll"));
		}


		/// <summary>
		/// Méthode permettant de récupérer le chemin du fichier de configuration lorsque
		/// on ne le trouve pas dans la ligne de commande du service
		/// </summary>
		/// <returns>Le chemin du fichier de config ou null s'il n'a pas pu être récupéré</returns>
		private string RecupererCheminFichierConfigurationParDefaut()
		{
			// le nom du répertoire %Windir% peut varier selon la localisation de Windows, 
			// nous utilison la variable d'environnement "windir" pour récupérer sa valeur
			string repertoireWindows = Environment.GetEnvironmentVariable("windir");

			// Another DRIVE, si le fichier .ini est à la racine de C: ou des autres lecteur
			const string disque = "C:\\";

			// my.ini is searched before my.cnf, and each name is tried in Windows, then C:, then
			// the base directory.
			if (RechercherFichierConfigurationParDefaut("my.ini", out string cheminTrouve, repertoireWindows, disque))
			{
				return cheminTrouve;
			}
			else if (RechercherFichierConfigurationParDefaut("my.cnf", out cheminTrouve, repertoireWindows, disque))
			{
				return cheminTrouve;
			}

			// Null means no configuration file was found, and the ini section is then skipped
			// entirely.
			return null;
		}

		private bool RechercherFichierConfigurationParDefaut(string nomFichierConfigurationCible,
			out string cheminTrouve, string repertoireWindows, string disque)
		{
			cheminTrouve = null;
			// %WINDIR% est généralement le répertoire où loge la configuration "officielle"
			string cheminFichierConfigurationAbsolu = Path.Combine(repertoireWindows, nomFichierConfigurationCible);

			if (File.Exists(cheminFichierConfigurationAbsolu))
			{
				cheminTrouve = cheminFichierConfigurationAbsolu;
				return true;
			}

			// Another DRIVE, si le fichier .ini est à la racine de C: ou des autres lecteur
			string CheminFichierConfigurationCAbsolu = Path.Combine(disque, nomFichierConfigurationCible);

			if (File.Exists(CheminFichierConfigurationCAbsolu))
			{
				cheminTrouve = CheminFichierConfigurationCAbsolu;
				return true;
			}


			// Essayer le répertoire de base du service
			string CheminFichierConfigurationBase = Path.Combine(CheminBase, nomFichierConfigurationCible);
			if (!string.IsNullOrEmpty(CheminBase) && File.Exists(CheminFichierConfigurationBase))
			{
				cheminTrouve = CheminFichierConfigurationBase;
				return true;
			}

			return false;
		}
	}
}
