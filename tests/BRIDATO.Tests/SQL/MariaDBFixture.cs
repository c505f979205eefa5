using System;
using System.IO;
using System.Text;
using BRIDATO.SQL;
using MySqlConnector;

namespace BRIDATO.Tests.SQL
{
    /// <summary>
    /// Base MariaDB propre à une classe de tests (127.0.0.1:3306, root sans mot de passe), créée puis supprimée
    /// </summary>
    public class MariaDBFixture : IDisposable
    {
        public const string Serveur = "127.0.0.1:3306";
        public const string Utilisateur = "root";
        public const string MotDePasse = "";

        public readonly string sNomBase = "bridato_t_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public MariaDBFixture()
        {
            Execute("CREATE DATABASE " + sNomBase, "");
        }

        /// <summary>
        /// Connexion de la bibliothèque ouverte sur la base de test
        /// </summary>
        public BRIDATOBddMySQLCnx Connecte()
        {
            BRIDATOBddMySQLCnx cnx = new BRIDATOBddMySQLCnx();
            cnx.Connect(Utilisateur, MotDePasse, Serveur, sNomBase);
            return cnx;
        }

        /// <summary>
        /// Exécute du SQL hors de la bibliothèque (création des tables, contrôles)
        /// </summary>
        public object Execute(string sRequete, string sBase = null)
        {
            using (MySqlConnection cnx = new MySqlConnection($"Server=127.0.0.1;Port=3306;User ID={Utilisateur};Password={MotDePasse};Database={sBase ?? sNomBase}"))
            {
                cnx.Open();
                using (MySqlCommand cmd = new MySqlCommand(sRequete, cnx))
                {
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Charge dans la base le schéma livré avec la bibliothèque (SQL/BRIDATO.sql), en suivant ses DELIMITER comme le client mariadb
        /// </summary>
        public void ChargeSchema()
        {
            string sDelimiteur = ";";
            StringBuilder requete = new StringBuilder();
            foreach (string sLigne in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQL", "BRIDATO.sql")))
            {
                if (sLigne.StartsWith("DELIMITER "))
                {
                    sDelimiteur = sLigne.Substring(10).Trim();
                    continue;
                }
                requete.AppendLine(sLigne);
                string sTexte = requete.ToString().TrimEnd();
                if (sTexte.EndsWith(sDelimiteur))
                {
                    Execute(sTexte.Substring(0, sTexte.Length - sDelimiteur.Length));
                    requete.Clear();
                }
            }
        }

        public void Dispose()
        {
            Execute("DROP DATABASE IF EXISTS " + sNomBase, "");
        }
    }
}
