using BRIDATO.Util.Cls;

namespace BRIDATO.Util.Parametres
{
	public interface IACDParametres
	{
		/// <summary>
		/// récupère les valeurs des paramètres générique
		/// </summary>
		IACDEnrParametre[] recupParametres();

		/// <summary>
		/// récupère les paramètres selon la section et la clé
		/// </summary>
		/// <param name="section">section en cours</param>
		/// <param name="cle">clé</param>
		/// <param name="codeCollaborateur">Code du collaborateur</param>
		IACDEnrParametre[] RecupererParametres(string section, string cle, string codeCollaborateur = null);

		void setParam(string sSection, string sCle, string sCodeCollab, string sCodeSociete, string sValeur);

		/// <summary>
		/// The employee and company codes default to empty strings here, while RecupererParametres
		/// defaults the employee code to null; callers omitting them pass different values.
		/// </summary>
		string RecupererParamMemo(string section, string cle, string codeCollab = "", string codeSociete = "");

		/// <summary>
		/// Same defaults as RecupererParamMemo, so a memo saved without codes is read back without
		/// codes.
		/// </summary>
		void EnregistrerParamMemo(string section, string cle, string memo, string codeCollab = "", string codeSociete = "");

		/// <summary>
		/// Supprimer un paramètre dans la table des paramètres, selon la section et la clé passée en paramètre
		/// </summary>
		/// <param name="section">section</param>
		/// <param name="cle">clé de section</param>
		void SupprimerParametres(string section, string cle);
	}
}
