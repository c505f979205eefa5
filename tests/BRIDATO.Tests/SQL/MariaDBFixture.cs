using System;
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

        public void Dispose()
        {
            Execute("DROP DATABASE IF EXISTS " + sNomBase, "");
        }
    }
}
