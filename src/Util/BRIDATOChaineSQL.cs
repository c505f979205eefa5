using BRIDATO.SQL;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BRIDATO.Util
{
	public class BRIDATOChaineSQL
	{
		private readonly BRIDATOBddCnx cnx;

		public BRIDATOChaineSQL(BRIDATOBddCnx cnx)
		{
			this.cnx = cnx;
		}

		/// <summary>
		/// Permet d'ajouter les apostrophes ' entre les champs de type string
		/// </summary>
		/// <param name="psParametre"></param>
		/// <returns></returns>
		public string Quote(object psParametre)
		{
			// The parameter must be a string or null, otherwise the cast throws. Null and empty
			// both give ''.
			if (string.IsNullOrEmpty((string)psParametre))
			{
				return "''";
			}
			string strReq = cnx.valideCharacteres((string)psParametre);

			return "'" + strReq + "'";
		}

		/// <summary>
		/// Construit une condition à partir d'un select retournant une list de colonne afin de pouvoir comparer in et pas in
		/// </summary>
		/// <param name="subquery">le sous requete</param>
		/// <param name="nomrubrique">le nom de la colonne issu</param>
		/// <returns></returns>
		public string construitConditionIn(string subquery, string nomrubrique)
		{
			return nomrubrique + " IN (" + subquery + ")";
		}

		/// <summary>
		///  construit une condition in à partir d'une liste
		/// </summary>
		/// <param name="tabcle"></param>
		/// <param name="nomrubrique"></param>
		/// <returns></returns>
		public string construitConditionIn(IEnumerable<long> tabcle, string nomrubrique)
		{
			tabcle = tabcle.Distinct();
			// An empty list produces "x IN ()", which is not valid SQL.
			return nomrubrique + " IN (" + string.Join(",", tabcle) + ")";
		}

		/// <summary>
		///  construit une condition in à partir d'une liste
		/// </summary>
		/// <param name="tabcle"></param>
		/// <param name="nomrubrique"></param>
		/// <returns></returns>
		public string construitConditionIn(IEnumerable<int> tabcle, string nomrubrique)
		{
			tabcle = tabcle.Distinct();
			return nomrubrique + " IN (" + string.Join(",", tabcle) + ")";
		}

		public string construitConditionNotIn(IEnumerable<long> tabcle, string nomrubrique)
		{
			tabcle = tabcle.Distinct();
			// An empty list produces "x NOT IN ()", which is not valid SQL.
			return nomrubrique + " NOT IN (" + string.Join(",", tabcle) + ")";
		}

		public string construitConditionNotIn(IEnumerable<int> tabcle, string nomrubrique)
		{
			tabcle = tabcle.Distinct();
			return nomrubrique + " NOT IN (" + string.Join(",", tabcle) + ")";
		}

		/// <summary>
		/// Construire une condition in à partir d'une liste avec quote
		/// </summary>
		/// <param name="tabcle"></param>
		/// <param name="nomrubrique"></param>
		/// <returns></returns>
		public string construitConditionIn(IEnumerable<string> tabcle, string nomrubrique)
		{
			// Duplicates are removed before quoting, and each element goes through Quote.
			tabcle = tabcle.Distinct().Select(T => Quote(T));
			return nomrubrique + " IN (" + string.Join(",", tabcle) + ")";
		}

		/// <summary>
		/// Construire une condition pas in à partir d'une liste avec quote
		/// </summary>
		/// <param name="tabcle"></param>
		/// <param name="nomrubrique"></param>
		/// <returns></returns>
		public string construitConditionNotIn(IEnumerable<string> tabcle, string nomrubrique)
		{
			tabcle = tabcle.Distinct().Select(T => Quote(T));
			return nomrubrique + " NOT IN (" + string.Join(",", tabcle) + ")";
		}

		/// <summary>
		/// Construire une condition between avec des valeurs string
		/// permet de construire une condition between avec gestion si une des valeurs n'est pas renseignée
		/// </summary>
		/// <param name="sValMin"></param>
		/// <param name="sValMax"></param>
		/// <param name="sNomRubrique"></param>
		/// <returns></returns>
		public string construitConditionBetween(string sValMin, string sValMax, string sNomRubrique)
		{
			if (!string.IsNullOrEmpty(sValMin)
				&& string.IsNullOrEmpty(sValMax))
			{
				return sNomRubrique + " >= " + Quote(sValMin);
			}
			else if (string.IsNullOrEmpty(sValMin)
					 && !string.IsNullOrEmpty(sValMax))
			{
				return sNomRubrique + " <= " + Quote(sValMax);
			}
			else
			{
				// When both bounds are empty, the result is "between '' and ''".
				return sNomRubrique + " between " + Quote(sValMin) + " and " + Quote(sValMax);
			}
		}

		/// <summary>
		/// Construire une condition between avec des valeurs long
		/// permet de construire une condition between avec gestion si une des valeurs n'est pas renseignée
		/// </summary>
		/// <param name="ValMin"></param>
		/// <param name="ValMax"></param>
		/// <param name="sNomRubrique"></param>
		/// <returns></returns>
		public string construitConditionBetween(long ValMin, long ValMax, string sNomRubrique)
		{
			// Zero means "not set", so a real bound of 0 cannot be expressed. Two zeros give
			// "between 0 and 0".
			if (ValMin != 0
				&& ValMax == 0)
			{
				return sNomRubrique + " >= " + ValMin.ToString();
			}
			else if (ValMin == 0
					 && ValMax != 0)
			{
				return sNomRubrique + " <= " + ValMax.ToString();
			}
			else
			{
				return sNomRubrique + " between " + ValMin.ToString() + " and " + ValMax.ToString();
			}
		}

		/// <summary>
		/// Construction d'une condition où une valeur est égale à une rubrique
		/// </summary>
		/// <param name="sValeur"></param>
		/// <param name="sNomRubrique"></param>
		/// <returns></returns>
		public string construitConditionEgal(string sValeur, string sNomRubrique)
		{
			return sNomRubrique + "=" + Quote(sValeur);
		}

		/// <summary>
		/// Construction d'une condition où une valeur est égale à une rubrique
		/// </summary>
		/// <param name="iValeur"></param>
		/// <param name="sNomRubrique"></param>
		/// <returns></returns>
		public string construitConditionEgal(int iValeur, string sNomRubrique)
		{
			return sNomRubrique + "=" + iValeur.ToString();
		}

		/// <summary>
		/// Construction d'une condition où une valeur est égale à une rubrique
		/// </summary>
		/// <param name="rValeur"></param>
		/// <param name="sNomRubrique"></param>
		/// <returns></returns>
		public string construitConditionEgal(decimal rValeur, string sNomRubrique)
		{
			// The invariant culture keeps the decimal point, for example 1.5 and not 1,5.
			return sNomRubrique + "=" + rValeur.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Construction d'une condition où une rubrique est égale à un booleen
		/// </summary>
		/// <param name="bValeur"></param>
		/// <param name="sNomRubrique"></param>
		/// <returns></returns>
		public string construitConditionEgal(bool bValeur, string sNomRubrique)
		{
			// The value is written as "True" or "False".
			return sNomRubrique + "=" + bValeur.ToString();
		}

		/// <summary>
		/// Ajoute une condition à une autre avec conjonction par defaut AND ou avec l'opérateur passé en paramètre
		/// </summary>
		/// <param name="condition">Condition primitive</param>
		/// <param name="conditionsup">Condition à ajouter</param>
		/// <param name="operateur">Conjonction</param>
		/// <returns></returns>
		public string ajouteCondition(string condition, string conditionsup, string operateur = "AND")
		{
			if (string.IsNullOrWhiteSpace(condition))
			{
				return conditionsup;
			}

			if (string.IsNullOrWhiteSpace(conditionsup))
			{
				return condition;
			}

			return condition + " " + operateur + " " + conditionsup;
		}

		/// <summary>
		/// Permet de concaténer des conditions avec un "AND", seulement si les conditions ne sont pas vide
		/// </summary>
		/// <param name="conditions">Liste des conditions à concaténer</param>
		/// <returns>Une chaîne contenant la requête SQL</returns>
		public string OperationEt(params string[] conditions)
		{
			// A null condition throws on Trim. When every condition is empty, the result is " ()
			// ".
			return " (" + string.Join(" AND ", conditions.Where(c => !string.IsNullOrEmpty(c.Trim())).Select(c => "(" + c + ")")) + ") ";
		}

		/// <summary>
		/// Permet de concaténer des conditions avec un "OU", seulement si les conditions ne sont pas vide
		/// </summary>
		/// <param name="conditions">Liste des conditions à concaténer</param>
		/// <returns>Une chaîne contenant la requête SQL</returns>
		public string OperationOu(params string[] conditions)
		{
			// A null condition throws on Trim. When every condition is empty, the result is " ()
			// ".
			return " (" + string.Join(" OR ", conditions.Where(c => !string.IsNullOrEmpty(c.Trim())).Select(c => "(" + c + ")")) + ") ";
		}
	}
}
