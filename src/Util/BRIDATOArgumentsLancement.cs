using BRIDATO.Log;
using BRIDATO.Secu;
using BRIDATO.Util.OpenId.Client;
using BRIDATO.Util.OpenId.Modeles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace BRIDATO.Util
{
	/// <summary>
	/// Renseigne les propriétés de la classe dérivée avec les informations
	/// reçues sur la ligne de commande au lancement de l'application
	/// </summary>
	public abstract class BRIDATOArgumentsLancement
	{
		// Dictionnaire de valeurs
		private readonly Dictionary<string, string> _arguments = new Dictionary<string, string>();

		protected BRIDATOArgumentsLancement(StartupEventArgs e)
		{
			GetArgs(e);
			InitCurrentValues();
		}

		private void GetArgs(StartupEventArgs e)
		{
			foreach (string arg in e.Args)
			{
				// Split clef/value au premier "=" : la valeur garde les suivants
				string[] pair = arg.Split(new[] { '=' }, 2);
				// Every dash is removed, including dashes inside the key. Example: "--log-level=x"
				// gives the key "loglevel".
				string key = pair[0].Replace("-", "");
				// Un argument sans "=" (simple drapeau) a une valeur vide
				string value = pair.Length > 1 ? pair[1] : "";

				// Ajouter une clef (une clef répétée garde la dernière valeur)
				_arguments[key] = value;
			}
		}

		private void InitCurrentValues()
		{
			// Récupérer la classe actuelle
			Type objType = GetType();

			// Sur les propriétés de la classe actuelle
			foreach (PropertyInfo prop in objType.GetProperties())
			{
				// Récupérer la clef d'attribution
				DisplayNameAttribute attDisplayName = prop.GetCustomAttribute<DisplayNameAttribute>(true);
				// Si la clef existe dans le dictionnaire
				if (attDisplayName != null && _arguments.TryGetValue(attDisplayName.DisplayName, out string value))
				{
					// Affecter la valeur du dictionnaire à la propriété de l'objet
					objType.GetProperty(prop.Name)?.SetValue(this, value);
				}
			}
		}
	}
}
