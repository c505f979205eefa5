/*
 * Keeps a description text file in a one-row DESCRIPTION table. getFichierIni copies the first
 * row's DESC_BLOB into a temporary file and returns it. addFichierIni drops and recreates the
 * table, then writes the new file's content. When the connection is a BRIDATOBddJetCnx it uses a
 * Memo column and an inline quoted insert; otherwise it uses an auto_increment longblob column
 * filled through addBlob. If the rewrite fails, addFichierIni restores the previous description,
 * which it saved earlier through getFichierIni.
 */
using BRIDATO.Util;
using System;
using System.IO;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Opération sur la table <c>DESCRIPTION</c> de la base de données. Utilisée pour transformer les champs BLOB de la tâble en un fichier sur le disque
    /// </summary>
    public class BRIDATOTableDescription : BRIDATOTable<BRIDATOEnrDescription>
    {
        public BRIDATOTableDescription(BRIDATOBddCnx bddcnx) : base(bddcnx, false)
        {
            _bLogRequeteSiNomade = false;
        }

        protected override Type getTypeEnregistrement()
        {
            // Pairs with BRIDATOEnrDescription.getTypeBRIDATOTable, which points back to this
            // class, so the two must be changed together.
            return typeof(BRIDATOEnrDescription); 
        }

        /// <summary>
        /// Retourne le ficier ini monoposte
        /// </summary>
        /// <returns></returns>
        public FileInfo getFichierIni()
        {
            FileInfo ficIni = null;
            try
            {
                if (premierEnregistrementExist())
                {
                    // The temporary file is created before the read so that the catch below can
                    // delete it if getBlobToFile fails.
                    ficIni = BRIDATOFile.getFichierTemporaire();
                    // Only the first loaded record is used; its idId selects the row whose
                    // DESC_BLOB column is copied to the file.
                    getBlobToFile(enregistrements[0].idId, "DESC_BLOB", ficIni);
                    return ficIni;
                }
            }
             catch(Exception)
            {
                // Une lecture du blob en échec remonte, son fichier temporaire supprimé
                if (ficIni != null)
                {
                    ficIni.Delete();
                    // A bare rethrow keeps the original exception type and stack.
                    throw;
                }
            }
            // Atteint quand aucune ligne n'existe ou que la table ne peut être lue
            throw new BRIDATOException("Aucune description disponible sur la connexion courante.");
        }

        /// <summary>
        /// Ajout le ficier ini en blob
        /// </summary>
        /// <param name="ficini"></param>
        public void addFichierIni(FileInfo ficini)
        {
            FileInfo ficAncien = null;
            try
            {
                if (ficini == null)
                    throw new BRIDATOException("Le fichier descrition est null");
                if (!ficini.Exists)
                    throw new BRIDATOException("Le fichier descrition n'existe pas " + ficini.FullName);

                // The whole file is read into memory as text; an empty file is rejected with the
                // same message as a missing one.
                string sDescription = System.IO.File.ReadAllText(ficini.FullName);

                if (string.IsNullOrEmpty(sDescription))
                    throw new BRIDATOException("Le fichier descrition n'existe pas " + ficini.FullName);

                String requeteSQL;

                // La description en place est gardée, pour être remise si la nouvelle ne peut être écrite
                try { ficAncien = getFichierIni(); }
                catch (Exception) { }

                // Supprime la table
                if (this.cnx is BRIDATOBddJetCnx)
                {
                    // A failed DROP is ignored on this branch, so a table that does not exist yet
                    // does not stop the rewrite.
                    requeteSQL = "DROP TABLE DESCRIPTION;";
                    try { this.ExecuteCommandSQL(requeteSQL); }
                    catch (Exception) { }

                    // The table has no key here, so the insert below supplies the id 1 itself.
                    requeteSQL = "CREATE TABLE DESCRIPTION (DESC_ID int , DESC_BLOB Memo);";

                    try
                    {
                        this.ExecuteCommandSQL(requeteSQL);
                    }
                    catch (Exception e)
                    {
                        throw new BRIDATOException("Erreur lors de la mise à jour de la description de base.\r\n" + e.Message + "\r\n" + requeteSQL);
                    }

                    try
                    {
                        // The whole description is embedded in the SQL text as a literal quoted by
                        // outilSQL.Quote, rather than passed as a blob parameter.
                        requeteSQL = "INSERT INTO [DESCRIPTION] VALUES ( 1," + this.outilSQL.Quote(sDescription) + ")";
                        this.ExecuteCommandSQL(requeteSQL);
                    }
                    catch (Exception e)
                    {
                        throw new BRIDATOException("Erreur lors de la mise à jour de la description de base.\r\n" + e.Message + "\r\n" + requeteSQL);
                    }

                }
                else
                {
                    // Unlike the Jet branch, a failure here aborts the whole update.
                    requeteSQL = "DROP TABLE IF EXISTS DESCRIPTION;";
                    try
                    {
                        this.ExecuteCommandSQL(requeteSQL);
                    }
                    catch (Exception e)
                    {
                        throw new BRIDATOException("Erreur lors de la mise à jour de la description de base.\r\n" + e.Message + "\r\n" + requeteSQL);
                    }

                    requeteSQL = "CREATE TABLE DESCRIPTION (DESC_ID int auto_increment  PRIMARY KEY, DESC_BLOB longblob);";

                    try
                    {
                        this.ExecuteCommandSQL(requeteSQL);
                    }
                    catch (Exception e)
                    {
                        throw new BRIDATOException("Erreur lors de la mise à jour de la description de base.\r\n" + e.Message + "\r\n" + requeteSQL);
                    }

                    try
                    {
                        // Row id 1 matches the id written in the Jet branch; the content is copied
                        // from the file rather than from sDescription.
                        this.addBlob(1, "DESC_BLOB", ficini);
                    }
                    catch (Exception e)
                    {
                        throw new BRIDATOException("Erreur lors de la mise à jour de la description de base.\r\n" + e.Message + "\r\n" + requeteSQL);
                    }

                }


            }
            catch (Exception e)
            {
                // La description précédente est remise ; l'erreur signalée reste celle de la nouvelle
                if (ficAncien != null && ficAncien.Exists)
                {
                    // Re-entering this method with the saved copy rebuilds the table with the old
                    // content; a failure of that restore is discarded so the first error is not
                    // masked.
                    try { addFichierIni(ficAncien); }
                    catch (Exception) { }
                }
                // Only the message is kept; the original exception type and stack are lost here.
                throw new BRIDATOException(e.Message);
            }
            finally
            {
                // The saved copy is a temporary file, so it is removed on success, on failure and
                // after a restore alike; it is null when no previous description could be read.
                ficAncien?.Delete();
            }
        }


    }
}
