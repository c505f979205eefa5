using System;
using System.IO;
using BRIDATO.SQL;
using BRIDATO.Util;

namespace BRIDATO.Exemple
{
    /// <summary>
    /// Un enregistrement : une ligne de la table EXEMPLE_CONTACT
    /// </summary>
    [BRIDATOAttributTableBdd("EXEMPLE_CONTACT", false, true)]
    public class ContactEnr : BRIDATOEnr
    {
        [BRIDATOAttributRubriqueBdd("CON_ID", true, null, true, false, 0, 0)]
        public long idId;

        [BRIDATOAttributRubriqueBdd("CON_NOM", false, null, true, false, 0, 0)]
        public string sNom;

        [BRIDATOAttributRubriqueBdd("CON_VILLE", false, null, true, false, 0, 0)]
        public string sVille;

        public override Type getTypeBRIDATOTable()
        {
            return typeof(ContactTable);
        }
    }

    /// <summary>
    /// La table des contacts
    /// </summary>
    public class ContactTable : BRIDATOTable<ContactEnr>
    {
        public ContactTable(BRIDATOBddCnx cnx) : base(cnx)
        {
        }

        protected override Type getTypeEnregistrement()
        {
            return typeof(ContactEnr);
        }

        public void creeSiAbsente()
        {
            if (!Exists())
                ExecuteCommandSQL("CREATE TABLE EXEMPLE_CONTACT (CON_ID bigint auto_increment PRIMARY KEY, CON_NOM varchar(50), CON_VILLE varchar(50))");
        }
    }

    public static class Program
    {
        private static string texte(ContactEnr contact)
        {
            return contact.idId + " " + contact.sNom + " (" + contact.sVille + ")";
        }

        /// <summary>
        /// BRIDATO.Exemple.exe hote port utilisateur motdepasse base
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.WriteLine("Usage : BRIDATO.Exemple.exe hote port utilisateur motdepasse base");
                return 2;
            }

            // Le driver écrit sur la console chaque erreur SQL qu'il rencontre (par exemple la recherche de la version
            // de la base dans une table parametre absente, sans le schéma SQL/BRIDATO.sql) : ces traces vont sur la sortie d'erreur
            TextWriter sortie = Console.Out;
            Console.SetOut(Console.Error);

            BRIDATOBddMySQLCnx cnx = new BRIDATOBddMySQLCnx();
            try
            {
                cnx.Connect(args[2], args[3], args[0] + ":" + args[1], args[4]);
            }
            catch (BRIDATOException e)
            {
                sortie.WriteLine(e.Message);
                return 1;
            }

            try
            {
                new ContactTable(cnx).creeSiAbsente();

                // deux nouveaux enregistrements : la clé auto-incrémentée revient dans l'enregistrement
                ContactEnr alice = new ContactEnr { sNom = "Alice", sVille = "Lyon" };
                ContactEnr bob = new ContactEnr { sNom = "Bob", sVille = "Paris" };
                new ContactTable(cnx).SauvegardeEnregistrement(alice);
                new ContactTable(cnx).SauvegardeEnregistrement(bob);
                sortie.WriteLine("Enregistrés : " + texte(alice) + ", " + texte(bob));

                // seule la rubrique modifiée est mise à jour
                alice.sVille = "Marseille";
                new ContactTable(cnx).SauvegardeEnregistrement(alice);

                sortie.WriteLine("Contacts en base :");
                foreach (ContactEnr contact in new ContactTable(cnx).enregistrements)
                    sortie.WriteLine("  " + texte(contact));

                new ContactTable(cnx).DeleteEnregistrement(bob);
                sortie.WriteLine("Supprimé : " + texte(bob) + " ; il reste " + new ContactTable(cnx).enregistrements.Length + " contact(s).");
            }
            catch (BRIDATOException e)
            {
                sortie.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                cnx.Deconnect();
            }
            return 0;
        }
    }
}
