using System;
using System.Collections.Generic;
using System.IO;

namespace BRIDATO.SQL
{
	/// <summary>
	/// Classe générique de base des drivers de l'BRIDATO Bdd
	/// </summary>
	internal abstract class BRIDATOBdd : IDisposable
	{
		/// <summary>
		/// 16 MiB, that is 16 × 1024 × 1024 = 16777216 bytes; this is the default value of
		/// limiteMemoire in ExecRecupererBlob.
		/// </summary>
		public const int LimiteMemoireBlob = 16777216; // 16Mo

		/// <summary>
		/// Connection shared by the driver's calls; it starts as null and must be set before any
		/// Exec call.
		/// </summary>
		public BRIDATOBddCnx cnx = null;
		/// <summary>
		/// Holds the message of the most recent error, so the bool-returning methods can report a
		/// failure without throwing.
		/// </summary>
		public string	err_DernierMsgErreur = null;

		public BRIDATOBdd()
		{
		}

		/// <summary>
		/// Exécute une requête en lecture seule
		/// </summary>
		/// <param name="maRequeteSQL"></param>
		/// <returns></returns>
		public abstract bool Exec(String maRequeteSQL);

		/// <summary>
		/// Exécute une commande sans résultat puis ferme la connexion
		/// </summary>
		/// <param name="maRequeteSQLSansResultat"></param>
		/// <returns></returns>
		public abstract int ExecClose(String maRequeteSQLSansResultat);

		/// <summary>
		/// Positionne sur l'enregistrement suivant
		/// </summary>
		/// <returns></returns>
		public abstract bool Suivant();

		/// <summary>
		/// Ferme l'enregistrement en cours
		/// </summary>
		public abstract void FermerRequete();

		/// <summary>
		/// Retourne la valeur de la colonne courante sous format string
		/// </summary>
		/// <param name="iindex"></param>
		/// <returns></returns>
		public abstract string Col(int iindex);

		/// <summary>
		/// Retourne la valeur de la colonne courante sous format int
		/// </summary>
		/// <param name="iindex"></param>
		/// <returns></returns>
		public abstract int ColInt(int iindex);

		/// <summary>
		/// Retourne la valeur de la colonne courante sous format int64
		/// </summary>
		/// <param name="iindex"></param>
		/// <returns></returns>
		public abstract long ColLong(int iindex);

		/// <summary>
		/// Retourne la valeur de la colonne courante sous format decimal
		/// </summary>
		/// <param name="iindex"></param>
		/// <returns></returns>
		public abstract decimal ColDecimal(int iindex);

		/// <summary>
		/// Retourne la valeur de la colonne courante sous format Tableau de byte
		/// </summary>
		/// <param name="iindex"></param>
		/// <param name="taille"></param>
		/// <returns></returns>
		public abstract byte[] ColByte(int iindex, int taille);

		/// <summary>
		/// Retourne un flux
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public abstract System.IO.Stream ColStream(int index);

		/// <summary>
		/// Retourne le dernier identifiant inseré
		/// </summary>
		/// <returns></returns>
		public abstract long getLastInsertId();

		/// <summary>
		/// Retourne l'object stocké à l'index specifié
		/// </summary>
		/// <param name="iindex"></param>
		/// <returns></returns>
		public abstract object readDataReader(int iindex);

		/// <summary>
		/// Retourne un identifiant pour la table dans la plage indiquée
		/// </summary>
		/// <returns></returns>
		public abstract long getAZUUID(string sNomTable, int idPlageMin, int idPlageMax, int iPasIncrementation = 1);

		/// <summary>
		/// Retourn le nom de la colonne courante du dataReader
		/// </summary>
		/// <param name="iindex"></param>
		/// <returns></returns>
		public abstract string getNomColonne(int iindex);

		/// <summary>
		/// Retourne le nombre de colonne courante du dataReader
		/// </summary>
		/// <returns></returns>
		public abstract int getNbColonnes();

		/// <summary>
		/// Execute une mise à jour d'un blob
		/// </summary>
		/// <param name="requeteSQL"></param>
		/// <param name="parametres"></param>
		/// <returns></returns>
		public abstract bool ExecModifierBlob(String requeteSQL, Dictionary<string, object> parametres);


		/// <summary>
		/// Exécute une requête sur la base de données
		/// </summary>
		/// <param name="requeteSQL"></param>
		/// <param name="parametres"></param>
		/// <param name="outStream"></param>
		/// <returns></returns>
		public abstract bool ExecRecupererBlob(String requeteSQL, Dictionary<string, object> parametres, ref System.IO.Stream outStream);


		/// <summary>
		/// Exécute une requête sur la base de données
		/// </summary>
		/// <param name="requeteSQL"></param>
		/// <param name="parametres"></param>
		/// <param name="streamResultat"></param>
		/// <param name="fichierResultat"></param>
		/// <param name="limiteMemoire"></param>
		/// <returns></returns>
		public abstract bool ExecRecupererBlob(String requeteSQL, Dictionary<string, object> parametres, out System.IO.Stream streamResultat, out System.IO.FileInfo fichierResultat, int limiteMemoire = LimiteMemoireBlob);

		/// <summary>
		/// Exécute une commande et affecte le buffer resultant à l'objet du résultat
		/// </summary>
		/// <param name="maRequeteSQL"></param>
		/// <param name="buffer"></param>
		public abstract bool ExecText(string maRequeteSQL, byte[] buffer);

		/// <summary>
		/// Recupere le nom de la base active
		/// </summary>
		/// <returns></returns>
		public abstract string GetNomBaseActive();

		/// <summary>
		/// Change la base de données active
		/// </summary>
		/// <param name="nomBase"></param>
		public abstract void ChangeDatabase(string nomBase);

		/// <summary>
		/// Abstract, so every driver must release its own reader and connection here.
		/// </summary>
		public abstract void Dispose();
	}
}
