/*
 * Implements the MySQL side of the BRIDATOBdd database layer on MySqlConnector, using one reused
 * MySqlCommand and at most one current MySqlDataReader per instance. Each query method closes any
 * earlier reader and then runs the command. On failure it writes the exception to the console,
 * stores its message in err_DernierMsgErreur and throws a BRIDATOException that carries the SQL.
 * Exec leaves a reader open so that Suivant and the Col accessors can walk the result row by row.
 * Blobs are written in one parameterised statement and read back in fixed-size chunks, re-running
 * the query with an advancing @begin offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BRIDATO.Util;
using MySqlConnector;

namespace BRIDATO.SQL
{
    internal class BRIDATOBddMySQL : BRIDATOBdd
    {
        /// <summary>
        /// The single command shared by every method. Its Parameters collection persists between
        /// calls unless a method clears it.
        /// </summary>
        [NonSerialized]
        public MySqlCommand cmd;

        /// <summary>
        /// The current result reader. Every execution method closes it first, because a MySQL
        /// connection allows only one open reader at a time.
        /// </summary>
        [NonSerialized]
        public MySqlDataReader dataReader;

        /// <summary>
        /// Runs once, before the first use of this type, so BRIDATOAssemblyResolver.Initialiser is
        /// called before any MySqlConnector type is touched.
        /// </summary>
        static BRIDATOBddMySQL()
        {
            BRIDATOAssemblyResolver.Initialiser();
        }

        public BRIDATOBddMySQL(BRIDATOBddMySQLCnx cnxMySQL)
        {
            // Reconnects before the command is bound, so the command is attached to a connection
            // object that has just been refreshed.
            cnxMySQL.Reconnect();

            cmd = new MySqlCommand();
            cnx = cnxMySQL;
            cmd.Connection = cnxMySQL.mySQlCnx;
            // A timeout of zero means the command waits with no time limit, which lets long
            // queries and chunked blob transfers run to completion.
            cmd.CommandTimeout = 0;
        }

        public override bool Exec(string maRequeteSQL)
        {
            err_DernierMsgErreur = "";

            dataReader?.Close();
            try
            {
                cmd.CommandText = maRequeteSQL;
                // The reader is kept in the field and left open. The caller reads it with Suivant
                // and the Col methods, and it is closed by Suivant at the end of the rows, by
                // FermerRequete, or by the next execution. Parameters are not cleared here, so any
                // added just before the call (as getAZUUID does) take part in the query.
                dataReader = cmd.ExecuteReader();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                err_DernierMsgErreur = ex.Message;
                throw new BRIDATOException(err_DernierMsgErreur, maRequeteSQL);
            }
        }

        public override bool ExecModifierBlob(string requeteSQL, Dictionary<string, object> parametres)
        {
            err_DernierMsgErreur = "";

            dataReader?.Close();

            // The blob's content must be passed under the exact key @file. Other keys become
            // ordinary parameters.
            if (!parametres.ContainsKey("@file"))
            {
                throw new BRIDATOException("La requête blob ne contient pas le paramètre @file");
            }

            long taille;
            // A Stream supplied by the caller stays owned by the caller and is not disposed.
            // Streams opened here for a FileInfo or a byte array are disposed in the finally
            // block.
            bool aSupprimer = true;
            Stream flux = null;
            try
            {
                if (parametres["@file"] is Stream stream)
                {
                    taille = stream.Length;
                    aSupprimer = false;
                    flux = stream;
                }
                else if (parametres["@file"] is FileInfo fichierInfo)
                {
                    taille = fichierInfo.Length;
                    flux = new FileStream(fichierInfo.FullName, FileMode.Open, FileAccess.Read);
                }
                else if (parametres["@file"] is byte[] fichier)
                {
                    taille = fichier.Length;
                    flux = new MemoryStream(fichier, false);
                }
                else
                {
                    throw new BRIDATOException("Type inconnu du paramètre @file de la requête blob.");
                }

                // Checks the size against the server's max_allowed_packet. For example, a value of
                // 4194304 rejects a 5000000-byte file, and the message shows 4194304 / 1048576 =
                // 4.00 Mo. A value of zero or less skips the check.
                long tailleAutorisee = Convert.ToInt64(cnx.getVariable("max_allowed_packet"));
                if ((tailleAutorisee > 0) && (tailleAutorisee < taille))
                {
                    throw new BRIDATOException(string.Format("La taille du fichier est supérieure à la taille maximale autorisée ({0:0.00} Mo).",
                                                          tailleAutorisee / Math.Pow(1024, 2)));
                }

                cmd.Parameters.Clear();
                cmd.CommandText = requeteSQL;
                // The test looks at the value the caller supplied, not at flux. A byte array is
                // wrapped in a MemoryStream but is still prepared; only a MemoryStream passed in
                // directly skips Prepare.
                if (!(parametres["@file"] is MemoryStream))
                {
                    cmd.Prepare();
                }

                foreach (var kvParam in parametres)
                {
                    if (kvParam.Key == "@file")
                    {
                        cmd.Parameters.AddWithValue(kvParam.Key, flux);
                    }
                    else
                    {
                        object valeur = kvParam.Value;
                        // A string wrapped in single quotes has them removed, so 'abc' is bound as
                        // abc. A lone quote character, with length 1, is kept as it is.
                        if (valeur is string str && (str.Length > 1) && (str[0] == '\'') && (str[str.Length - 1] == '\''))
                        {
                            valeur = str.Substring(1, str.Length - 2);
                        }
                        cmd.Parameters.AddWithValue(kvParam.Key, valeur);
                    }
                }

                cmd.ExecuteNonQuery();

                return true;
            }
            catch (OutOfMemoryException)
            {
                // Running out of memory is reported with a fixed message instead of the SQL, so
                // the caller can tell an oversized document apart from a query error.
                err_DernierMsgErreur = "La taille du document est trop importante, veuillez le découper pour permettre l'ajout.";
                throw new BRIDATOException(err_DernierMsgErreur);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                err_DernierMsgErreur = ex.Message;
                throw new BRIDATOException(err_DernierMsgErreur, requeteSQL);
            }
            finally
            {
                if (aSupprimer)
                {
                    flux?.Dispose();
                }
            }
        }

        public override bool ExecRecupererBlob(string requeteSQL, Dictionary<string, object> parametres, ref Stream outStream)
        {
            err_DernierMsgErreur = "";

            dataReader?.Close();

            try
            {
                cmd.Parameters.Clear();
                cmd.CommandText = requeteSQL;


                // Each query is expected to return at most one row with one column holding a slice
                // of the blob. @size stays fixed at the step, while @begin starts at 1 and is
                // raised by the step on each pass.
                int pas = LimiteMemoireBlob;
                int debut = 1;
                cmd.Parameters.AddWithValue("@begin", debut);
                cmd.Parameters.AddWithValue("@size", pas);
                foreach (var kvParam in parametres)
                {
                    object valeur = kvParam.Value;
                    if (valeur is string str && (str.Length > 1) && (str[0] == '\'') && (str[str.Length - 1] == '\''))
                    {
                        valeur = str.Substring(1, str.Length - 2);
                    }
                    cmd.Parameters.AddWithValue(kvParam.Key, valeur);
                }


                while (true)
                {
                    cmd.Parameters["@begin"].Value = debut;

                    dataReader = cmd.ExecuteReader();
                    // Any pass that returns no row ends the method with false. On a later pass,
                    // the earlier chunks have already been written to outStream by then.
                    if (!dataReader.HasRows)
                    {
                        return false;
                    }

                    dataReader.Read();

                    try
                    {
                        using (Stream stream = dataReader.GetStream(0))
                        {
                            stream.CopyTo(outStream);
                            
                            // A slice shorter than the step marks the end of the blob. For
                            // example, with a step of 100 and a blob of 250 bytes, the passes read
                            // 100, 100 and then 50 bytes, and the loop stops.
                            if (stream.Length < pas)
                            {
                                break;
                            }
                        }
                    }
                    finally
                    {
                        // The reader is closed after each slice, even when copying throws, so the
                        // next ExecuteReader on the same connection can run.
                        dataReader.Close();
                    }

                    // Moves to the next chunk; with pas = 16777216 the offsets are 1, 16777217,
                    // 33554433 and so on.
                    debut += pas;
                }

                return true;
            }
            catch (OutOfMemoryException)
            {
                err_DernierMsgErreur = "Erreur dépassement mémoire lors de la récupération du document.";
                throw new BRIDATOException(err_DernierMsgErreur);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                err_DernierMsgErreur = ex.Message;
                throw new BRIDATOException(err_DernierMsgErreur, requeteSQL);
            }
        }

        public override bool ExecRecupererBlob(string requeteSQL, Dictionary<string, object> parametres, out Stream streamResultat, out FileInfo fichierResultat, int limiteMemoire = LimiteMemoireBlob)
        {
            streamResultat = null;
            fichierResultat = null;
            err_DernierMsgErreur = "";

            dataReader?.Close();

            try
            {
                cmd.Parameters.Clear();
                cmd.CommandText = requeteSQL;


                // Same chunked loop as the overload above, but the destination is chosen here
                // rather than supplied by the caller.
                int pas = LimiteMemoireBlob;
                int debut = 1;
                // The limit can never exceed the chunk size, so with a step of 16 MB a larger
                // limit acts as 16 MB: any first chunk of 16 MB or more sends the result to a
                // temporary file.
                limiteMemoire = Math.Min(pas, limiteMemoire);
                cmd.Parameters.AddWithValue("@begin", debut);
                cmd.Parameters.AddWithValue("@size", pas);
                foreach (var kvParam in parametres)
                {
                    object valeur = kvParam.Value;
                    if (valeur is string str && (str.Length > 1) && (str[0] == '\'') && (str[str.Length - 1] == '\''))
                    {
                        valeur = str.Substring(1, str.Length - 2);
                    }
                    cmd.Parameters.AddWithValue(kvParam.Key, valeur);
                }

                while (true)
                {
                    cmd.Parameters["@begin"].Value = debut;

                    dataReader = cmd.ExecuteReader();
                    if (!dataReader.HasRows)
                    {
                        return false;
                    }

                    dataReader.Read();

                    try
                    {
                        using (Stream stream = dataReader.GetStream(0))
                        {
                            // The destination is chosen from the first slice only. For example,
                            // with a limit of 1000 bytes, a 1500-byte first slice sends the whole
                            // result to a new temporary file, while a 600-byte one keeps it in
                            // memory. Either stream is left positioned at its end after the
                            // copies.
                            if (streamResultat == null)
                            {
                                if (stream.Length >= limiteMemoire)
                                {
                                    fichierResultat = BRIDATOFile.getFichierTemporaire();
                                    streamResultat = fichierResultat.Create();
                                }
                                else
                                {
                                    streamResultat = new MemoryStream();
                                }
                            }

                            stream.CopyTo(streamResultat);
                            
                            if (stream.Length < pas)
                            {
                                break;
                            }
                        }
                    }
                    finally
                    {
                        dataReader.Close();
                    }

                    debut += pas;
                }

                return true;
            }
            catch (OutOfMemoryException)
            {
                // On failure the partial result stream is disposed and any temporary file is
                // deleted before the exception is thrown.
                supprimeResultat(ref streamResultat, ref fichierResultat);

                err_DernierMsgErreur = "Erreur dépassement mémoire lors de la récupération du document.";
                throw new BRIDATOException(err_DernierMsgErreur);
            }
            catch (Exception ex)
            {
                supprimeResultat(ref streamResultat, ref fichierResultat);

                Console.WriteLine(ex.ToString());
                err_DernierMsgErreur = ex.Message;
                throw new BRIDATOException(err_DernierMsgErreur, requeteSQL);
            }
        }


        public override bool ExecText(string maRequeteSQL, byte[] buffer)
        {
            err_DernierMsgErreur = "";

            dataReader?.Close();
            try
            {
                // The byte buffer is bound as a Text parameter sized to the buffer length, so the
                // statement must reference @text.
                var parametreTexte = new MySqlParameter("@text", MySqlDbType.Text, buffer.Length);
                parametreTexte.Value = buffer;

                cmd.CommandText = maRequeteSQL;
                // Parameters left on the command from an earlier call are cleared first, so @text
                // is defined once.
                cmd.Parameters.Clear();
                cmd.Parameters.Add(parametreTexte);

                cmd.ExecuteNonQuery();

                return true;
            }
            catch (OutOfMemoryException)
            {
                err_DernierMsgErreur = "La taille du document est trop importante, veuillez le découper pour permettre l'ajout.";
                throw new BRIDATOException(err_DernierMsgErreur);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                err_DernierMsgErreur = ex.Message;
                throw new BRIDATOException(err_DernierMsgErreur, maRequeteSQL);
            }
        }

        public override int ExecClose(string maRequeteSQLSansResultat)
        {
            err_DernierMsgErreur = "";

            dataReader?.Close();
            try
            {

                cmd.CommandText = maRequeteSQLSansResultat;
                // Returns the count that ExecuteNonQuery reports, and leaves no reader open.
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                err_DernierMsgErreur = ex.Message;
                throw new BRIDATOException(err_DernierMsgErreur, maRequeteSQLSansResultat);
            }


        }

        public override bool Suivant()
        {

            // The reader is closed as soon as the rows run out, so a loop that calls Suivant until
            // it returns false needs no separate FermerRequete.
            bool bLigneLue = dataReader.Read();
            if (!bLigneLue)
                dataReader.Close();
            return bLigneLue;
        }

        public override void FermerRequete()
        {
            dataReader?.Close();
        }

        public override string Col(int iindex)
        {
            // A NULL column gives an empty string here, because DBNull.ToString returns
            // String.Empty.
            return dataReader[iindex].ToString();
        }

        public override int ColInt(int iindex)
        {
            return dataReader.GetInt32(iindex);
        }

        public override long ColLong(int iindex)
        {
            return dataReader.GetInt64(iindex);
        }

        public override decimal ColDecimal(int iindex)
        {
            // Convert.ToDecimal accepts whichever numeric type the column holds, unlike a typed
            // getter.
            return Convert.ToDecimal(dataReader.GetValue(iindex));
        }

        public override byte[] ColByte(int iindex, int taille)
        {
            // The array always has exactly taille bytes. If the column holds fewer, the tail stays
            // zero, because the count GetBytes returns is not used.
            byte[] resValue = new byte[taille];
            dataReader.GetBytes(iindex, 0, resValue, 0, taille);
            return resValue;
        }

        public override Stream ColStream(int index)
        {
            return dataReader.GetStream(index);
        }

        public override long getLastInsertId()
        {
            return cmd.LastInsertedId;
        }

        public override object readDataReader(int iindex)
        {
            try
            {
                return dataReader[iindex];
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        }


        public override long getAZUUID(string sNomTable, int idPlageMin, int idPlageMax, int iPasIncrementation = 1)
        {
            // The parameter added here survives into Exec, because Exec does not clear Parameters.
            // The table name is bound as @nomTable, while the three integers are written into the
            // SQL text.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@nomTable", sNomTable);
            string sSQL = $"SELECT AZUUID (@nomTable,{idPlageMin},{idPlageMax},{iPasIncrementation})";
            // Stays 0 when the function returns no row.
            long resultatAZUUID = 0;
            if (Exec(sSQL))
            {
                if (Suivant())
                {
                    resultatAZUUID = Convert.ToInt64(readDataReader(0));
                }
                dataReader.Close();
            }

            return resultatAZUUID;
        }

        public override string getNomColonne(int iindex)
        {
            return dataReader.GetName(iindex);
        }

        public override int getNbColonnes()
        {
            return dataReader.FieldCount;
        }

        /// <summary>
        /// Returns null when there is no command or no connection.
        /// </summary>
        public override string GetNomBaseActive() => cmd?.Connection?.Database;

        public override void ChangeDatabase(string nomBase) => cmd?.Connection?.ChangeDatabase(nomBase);

        /// <summary>
        /// Only the reader and the command are disposed here; the connection held in cnx is not.
        /// </summary>
        public override void Dispose()
        {
            if (dataReader != null)
            {
                if (!dataReader.IsClosed)
                {
                    dataReader.Close();
                }
                dataReader.Dispose();
            }
            cmd?.Dispose();
        }

        internal static void supprimeResultat(ref Stream stream, ref FileInfo fichier)
        {

            // Disposes the stream first, so the file handle is released before the temporary file
            // is deleted.
            stream?.Dispose();

            if (fichier != null)
            {
                // Refresh updates the cached Exists flag, which may have been read before the file
                // was created.
                fichier.Refresh();
                if (fichier.Exists)
                {
                    fichier.Delete();
                }
            }
        }
    }
}
