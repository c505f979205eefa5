/*
 * Hooks the app domain's AssemblyResolve event once, and on each failed load searches three
 * folders for the requested DLL, loading the first file found with Assembly.LoadFrom. Simple names
 * that were searched without success are cached, so later requests for them return null at once.
 * Initialiser must run before the failing load for the hook to take part.
 */
using BRIDATO.Log;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BRIDATO.Util
{
	/// <summary>
	/// Permet de résoudre le problème du chargement des dll dans un chemin autre que le chemin de l'exe
	/// </summary>
	public static class BRIDATOAssemblyResolver
	{
		private static readonly ConcurrentDictionary<string, bool> _notFound = new ConcurrentDictionary<string, bool>();
		private static bool _estInit = false;
		private static readonly object verrouInit = new object();
		private static readonly object verrou = new object();

		/// <summary>
		/// Initialisation de l'assembly resolver
		/// </summary>
		public static void Initialiser()
		{
			// The outer test skips the lock once initialised; the inner test stops a thread that
			// waited on the lock from subscribing the handler a second time.
			if (!_estInit)
			{
				lock (verrouInit)
				{
					if (_estInit)
					{
						return;
					}
					BRIDATOLog.Log(BRIDATOEnumLogMetier.General, "ASSEMBLY : Initialisation de l'assembly resolver");
					_estInit = true;

					AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CustomResolve);
				}
			}
		}

		public static void WorkAroundNuget()
		{
			object _ = null;
			Unsafe.IsNullRef(ref _);
		}

		private static Assembly CustomResolve(object sender, ResolveEventArgs args)
		{
			AssemblyName assemblyName = new AssemblyName(args.Name);
			// The cache is keyed by simple name, so a miss for one version also short-circuits
			// every other version of that name.
			if (_notFound.TryGetValue(assemblyName.Name, out _))
			{ 
				// Déjà demandée mais non trouvée
				return null;
			}

			BRIDATOLog.Log(BRIDATOEnumLogMetier.General, "ASSEMBLY : Recherche de l'assembly \"" + assemblyName.FullName + "\"");
			// RelativeSearchPath can be null; RechercherAssembly returns null for a null or
			// missing folder, and that folder is skipped.
			string[] dllPaths = new string[]
			{
					Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
					AppDomain.CurrentDomain.BaseDirectory,
					AppDomain.CurrentDomain.RelativeSearchPath
			};
			lock (verrou)
			{ 
				foreach (string dllPath in dllPaths)
				{
					string path = RechercherAssembly(dllPath, assemblyName);
					if (path != null)
					{
						BRIDATOLog.Log(BRIDATOEnumLogMetier.General, "ASSEMBLY : Chargement de l'assembly \"" + path + "\"");
						return Assembly.LoadFrom(path);
					}
				}
			}

			BRIDATOLog.Log(BRIDATOEnumLogMetier.General, "ASSEMBLY : L'assembly \"" + assemblyName.FullName + "\" n'a pas été trouvé");
			// TryAdd leaves an entry already added by another thread in place.
			_notFound.TryAdd(assemblyName.Name, true);
			return null;
		}

		private static string RechercherAssembly(string dllPath, AssemblyName assemblyName)
		{
			string path = null;
			if (dllPath == null || !Directory.Exists(dllPath))
			{
				return path;
			}

			CultureInfo culture = (assemblyName.CultureInfo ?? new CultureInfo(""));
			// For culture fr-FR this tries dir\fr-FR\Name.dll, dir\fr-FR\Name\Name.dll, then the
			// fr folder, then dir\Name.dll and dir\Name\Name.dll, since Path.Combine ignores the
			// empty invariant name.
			while (true)
			{
				path = Path.Combine(dllPath, culture.Name, assemblyName.Name + ".dll");
				if (File.Exists(path))
				{
					return path;
				}

				path = Path.Combine(dllPath, culture.Name, assemblyName.Name, assemblyName.Name + ".dll");
				if (File.Exists(path))
				{
					return path;
				}

				// The invariant culture has an empty name, so the loop ends after trying it.
				if (string.IsNullOrEmpty(culture.Name))
				{
					break;
				}

				// Essayer avec des cultures plus génériques s'il y en a
				culture = culture.Parent;
			}

			return null;
		}
	}
}
