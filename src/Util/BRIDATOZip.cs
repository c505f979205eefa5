/*
 * Reads, builds, updates and extracts zip archives through SharpZipLib. Opening an archive with
 * the FileInfo constructor lists its entries into fichiers and repertoires; addFile and addFiles
 * queue files from disk in newfichiers, and saveZip writes them, either through creerZip when
 * zipFile is null or reports no file, or by rebuilding the archive in a temporary file that then
 * replaces it. addPassword and addCommentaire must be called before saving to take effect, and the
 * password is also used to read existing entries. Each extraction or query reopens the archive
 * from zipFile, which only the FileInfo constructor sets, while optional callbacks report per-file
 * and overall progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace BRIDATO.Util
{
    public class BRIDATOZip
    {
        /// <summary>
        /// Entries found in the archive when it was opened, each with its position among all
        /// entries; saving does not update this list.
        /// </summary>
        public List<BRIDATOZipFile> fichiers;
        /// <summary>
        /// Directory entries found when opening; saveZip never writes them back.
        /// </summary>
        private List<BRIDATOZipDirectory> repertoires;
        /// <summary>
        /// Files queued by addFile for the next save; the list is not cleared afterwards, so a
        /// second save writes them again.
        /// </summary>
        private List<BRIDATOZipFile> newfichiers;
        private string commentaire;
        private string password;
        private FileInfo zipFile;
        /// <summary>
        /// Number of files already written or extracted by the current operation, passed to
        /// callbackProgressionTotale.
        /// </summary>
        private int ificencours;
        /// <summary>
        /// callbackFichierEnCours receives the name of each file just before it is processed.
        /// </summary>
        public delegate void setFichierEnCours(string message);
        public setFichierEnCours callbackFichierEnCours = null;
        /// <summary>
        /// Progress callbacks take (done, total): per file in bytes, overall in files. The write
        /// and full-extract operations first report (0,0) per file, then send (100,100) after each
        /// file and at the end as a completion signal rather than as real counts.
        /// </summary>
        public delegate void setProgression(long encours, long total);
        public setProgression callbackProgressionFichierencours = null;
        public setProgression callbackProgressionTotale = null;

        /// <summary>
        /// Called only after a save succeeded and the archive passed the signature check, with the
        /// queued file list.
        /// </summary>
        public delegate void SauvegardeZipTermine(List<BRIDATOZipFile> fichiers);
        public SauvegardeZipTermine CallbackSauvegardeZipTermine = null;

        #region classes
        /// <summary>
        /// Immutable description of one file: its FileInfo, its folder inside the archive and its
        /// index.
        /// </summary>
        public class BRIDATOZipFile
        {
            private FileInfo _fichier;
            private string _path;
            private int _indice;
            public FileInfo fichier { get { return _fichier; } }
            public string path { get { return _path; } }
            public int indice { get { return _indice; } }
            public BRIDATOZipFile(FileInfo fichier, string path, int indice)
            {
                _fichier = fichier;
                _path = path;
                _indice = indice;
            }
        }
        /// <summary>
        /// Directory entry read from an existing archive, keeping its name as stored there.
        /// </summary>
        public class BRIDATOZipDirectory
        {
            public DirectoryInfo repertoire;
            public string path;
            public BRIDATOZipDirectory(DirectoryInfo repertoire, string path)
            {
                this.repertoire = repertoire;
                this.path = path;
            }
        }
        #endregion

        public BRIDATOZip()
        {
            fichiers = new List<BRIDATOZipFile>();
            repertoires = new List<BRIDATOZipDirectory>();
            newfichiers = new List<BRIDATOZipFile>();
        }
        /// <summary>
        /// A missing file leaves both lists empty but keeps zipFile, so a later saveZip creates the
        /// archive through creerZip.
        /// </summary>
        public BRIDATOZip(FileInfo fichierZip) : this()
        {
            zipFile = fichierZip;
            zipFile.Refresh();
            if (!zipFile.Exists) return;

            using (FileStream fs = File.OpenRead(zipFile.FullName))
            {
                using (ICSharpCode.SharpZipLib.Zip.ZipFile oZipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(fs))
                {
                    // i counts every entry, directories included, so a file's indice equals its
                    // position for zipData[indice] in decompresseFichier; for entries docs/ and
                    // docs/a.txt, the file gets indice 1 and path docs.
                    int i = 0;
                    foreach (ZipEntry ze in oZipFile)
                    {
                        string path = Path.GetDirectoryName(ze.Name);
                        // The folder part is prefixed to the file name, then every backslash
                        // becomes a slash, so the FileInfo keeps the archive's layout in a
                        // relative name.
                        if (!string.IsNullOrEmpty(path)) path += @"\";

                        try
                        {
                            if (ze.IsDirectory)
                                repertoires.Add(new BRIDATOZipDirectory(new DirectoryInfo(ze.Name), ze.Name));
                            else
                                fichiers.Add(new BRIDATOZipFile(new FileInfo((path + BRIDATOFile.valideNomFichier(Path.GetFileName(ze.Name), 255)).Replace("\\", "/")), Path.GetDirectoryName(ze.Name), i));
                        }
                        catch { }
                        // Incremented outside the try, so an entry skipped by the exception
                        // handler still takes up its index.
                        i++;
                    }
                }
            }
        }

        public void addCommentaire(string commentaire)
        {
            this.commentaire = commentaire;
        }

        /// <summary>
        /// Queues a file from disk; without conserveChemin it is stored at the archive root, and a
        /// name already queued from another folder is resolved by renaming the file on disk, not
        /// only in the archive.
        /// </summary>
        public void addFile(FileInfo file, bool conserveChemin = false)
        {
            file.Refresh();
            if (!file.Exists) throw new BRIDATOException("Le fichier " + file.FullName + " est inexistant.");
            // Le même fichier déjà en attente n'est ni renommé ni ajouté une seconde fois
            if (newfichiers.Any(T => T.fichier.FullName == file.FullName)) return;
            List<BRIDATOZipFile> renommer;
            if (!conserveChemin) renommer = newfichiers.Where(T => T.fichier.Name == file.Name).ToList();
            else renommer = newfichiers.Where(T => T.fichier.FullName == file.FullName).ToList();

            if (renommer.Count > 0)
            {
                // Builds name (idx).ext in the file's own directory and returns it only if no
                // queued file has that name and nothing exists at that path, otherwise null; for
                // rapport.pdf already queued from another folder, the loop tries rapport (1).pdf,
                // rapport (2).pdf and so on until one is free.
                Func<int, FileInfo> nomNouveau = idx =>
                {
                    var newFileName = new StringBuilder();
                    newFileName.AppendFormat("{0} ({1}){2}", Path.GetFileNameWithoutExtension(file.FullName), idx, file.Extension);
                    var newFilePath = Path.Combine(file.DirectoryName, newFileName.ToString());
                    int N = newfichiers.Count(T => T.fichier.Name == newFileName.ToString());
                    var fileInfo = new FileInfo(newFilePath);
                    if (N < 1 && !fileInfo.Exists) return fileInfo;
                    return null;
                };
                int i = 0;
                FileInfo fichierRenomme = null;
                do
                {
                    fichierRenomme = nomNouveau(++i);

                } while (fichierRenomme == null);
                // The source file itself is renamed on disk before being queued under its new
                // name.
                File.Move(file.FullName, fichierRenomme.FullName);
                file.Delete();
                file = fichierRenomme;
                file.Refresh();
            }
            // With conserveChemin the archive folder is the directory minus its root, so
            // C:\data\x\f.txt is queued under data\x; indice is set to the number of entries read
            // when the archive was opened.
            newfichiers.Add(new BRIDATOZipFile(file, !conserveChemin ? "" : file.DirectoryName.Substring(file.Directory.Root.FullName.Length), fichiers.Count));
        }
        public void addFiles(FileInfo[] files, bool conserveChemin = false)
        {
            foreach (FileInfo file in files)
            {
                addFile(file, conserveChemin);
            }
        }

        /// <summary>
        /// A null or empty password is ignored, so an earlier password stays in effect.
        /// </summary>
        public void addPassword(string password)
        {
            if (!string.IsNullOrEmpty(password)) this.password = password;
        }

        /// <summary>
        /// Adds the queued files to the archive, delegating to creerZip when there is no archive to
        /// update.
        /// </summary>
        public void saveZip()
        {
            if (zipFile == null || !zipFile.Exists)
            {
                creerZip();
                return;
            }
            ificencours = 0;
            var iTotal = newfichiers.Count;
            callbackProgressionFichierencours?.Invoke(0, 0);
            callbackProgressionTotale?.Invoke(ificencours, iTotal);

            // The new archive is written to a temporary file so the original stays readable as the
            // source while its entries are copied.
            string tempZip = Path.GetTempFileName();
            try
            {
                using (FileStream fs = File.OpenRead(zipFile.FullName))
                {
                    using (ICSharpCode.SharpZipLib.Zip.ZipFile inputZipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(fs))
                    {
                        // Needed to read the entries of an archive that is already encrypted.
                        if (!string.IsNullOrEmpty(password)) inputZipFile.Password = password;
                        // Création du fichier Zip en écriture
                        using (FileStream newFs = File.Create(tempZip)) // Output stream.
                        {
                            using (ZipOutputStream zipOS = new ZipOutputStream(newFs))
                            {
                                // Compression level 6 on SharpZipLib's 0 to 9 scale.
                                zipOS.SetLevel(6);
                                if (!string.IsNullOrEmpty(password)) zipOS.Password = password;
                                if (!string.IsNullOrEmpty(commentaire)) zipOS.SetComment(commentaire);
                                byte[] buffer = new byte[4096];   // Stream copy buffer

                                // Archive names of the queued files, built exactly as for the new
                                // entries below, so an existing entry with the same name, compared
                                // ignoring case, is dropped and replaced by the queued file.
                                var nouveauxFichiers = newfichiers.Select(f => ZipEntry.CleanName(string.IsNullOrEmpty(f.path) ? f.fichier.Name : Path.Combine(f.path, f.fichier.Name).Replace("\\", "/"))).ToList();

                                foreach (ZipEntry ze in inputZipFile)
                                {
                                    // Directory entries are not copied, so only files survive a
                                    // rebuild.
                                    if (!ze.IsFile || nouveauxFichiers.Contains(ze.Name, StringComparer.OrdinalIgnoreCase)) continue;
                                    // Existing content is decompressed and recompressed into the
                                    // new stream, with the current password if one is set, keeping
                                    // the original date and uncompressed size.
                                    ZipEntry newEntry = new ZipEntry(ze.Name) { DateTime = ze.DateTime, Size = ze.Size };
                                    zipOS.PutNextEntry(newEntry);

                                    // Sauvegarde du fichier
                                    using (Stream iStream = inputZipFile.GetInputStream(ze))
                                    {
                                        StreamUtils.Copy(iStream, zipOS, buffer);
                                    }

                                    zipOS.CloseEntry();
                                }

                                foreach (BRIDATOZipFile file in newfichiers)
                                {
                                    callbackFichierEnCours?.Invoke(file.fichier.Name);
                                    ZipEntry newEntry = new ZipEntry(ZipEntry.CleanName(string.IsNullOrEmpty(file.path) ? file.fichier.Name : Path.Combine(file.path, file.fichier.Name).Replace("\\", "/")))
                                    {
                                        DateTime = file.fichier.LastWriteTime,
                                        Size = file.fichier.Length
                                    };
                                    zipOS.PutNextEntry(newEntry);

                                    using (FileStream fileInputStream = File.OpenRead(file.fichier.FullName))
                                    {
                                        long totalBytesRead = 0;
                                        long fileLength = fileInputStream.Length;

                                        // Reports bytes copied at most every 100 ms through the
                                        // progress event.
                                        StreamUtils.Copy(fileInputStream, zipOS, buffer, (sender, e) =>
                                        {
                                            totalBytesRead = e.Processed;
                                            callbackProgressionFichierencours?.Invoke(totalBytesRead, fileLength);
                                        }, TimeSpan.FromMilliseconds(100), null, "");
                                    }
                                    zipOS.CloseEntry();
                                    ificencours++;
                                    callbackProgressionFichierencours?.Invoke(100, 100);
                                    callbackProgressionTotale?.Invoke(ificencours, iTotal);
                                }

                                zipOS.Finish();
                            }
                        }
                    }
                }

                // The original is replaced only after every stream on it and on the temporary file
                // has been closed.
                File.Delete(zipFile.FullName);
                File.Move(tempZip, zipFile.FullName);

                // Rejects a result that does not start with the zip signature; this exception,
                // like any other, is caught below and rethrown with the update message.
                if (!controle(zipFile))
                {
                    if (File.Exists(zipFile.FullName)) File.Delete(zipFile.FullName);
                    throw new BRIDATOException("Le fichier " + zipFile.FullName + " n'a pu être généré.");
                }
                callbackProgressionTotale?.Invoke(100, 100);

                CallbackSauvegardeZipTermine?.Invoke(newfichiers);
            }
            catch (Exception ex)
            {
                // Removes the temporary file and rethrows with only the original message kept.
                if (File.Exists(tempZip)) File.Delete(tempZip);
                throw new BRIDATOException("Erreur lors de la mise à jour du Zip: " + ex.Message);
            }
        }
        /// <summary>
        /// Writes a new archive at zipFile holding only the queued files, overwriting any file
        /// already at that path.
        /// </summary>
        public void creerZip()
        {
            ificencours = 0;
            var iTotal = newfichiers.Count;
            callbackProgressionFichierencours?.Invoke(0, 0);
            callbackProgressionTotale?.Invoke(ificencours, iTotal);
            try
            {
                using (FileStream fs = File.Create(zipFile.FullName))
                {
                    using (ZipOutputStream zipOS = new ZipOutputStream(fs))
                    {
                        zipOS.SetLevel(6);
                        if (!string.IsNullOrEmpty(password)) zipOS.Password = password;
                        if (!string.IsNullOrEmpty(commentaire)) zipOS.SetComment(commentaire);
                        byte[] buffer = new byte[4096];   // Stream copy buffer

                        foreach (BRIDATOZipFile file in newfichiers)
                        {
                            callbackFichierEnCours?.Invoke(file.fichier.Name);
                            ZipEntry newEntry = new ZipEntry(ZipEntry.CleanName(string.IsNullOrEmpty(file.path) ? file.fichier.Name : Path.Combine(file.path, file.fichier.Name).Replace("\\", "/")))
                            {
                                DateTime = file.fichier.LastWriteTime,
                                Size = file.fichier.Length
                            };
                            zipOS.PutNextEntry(newEntry);

                            using (FileStream fileInputStream = File.OpenRead(file.fichier.FullName))
                            {
                                long totalBytesRead = 0;
                                long fileLength = fileInputStream.Length;

                                StreamUtils.Copy(fileInputStream, zipOS, buffer, (sender, e) =>
                                {
                                    totalBytesRead = e.Processed;
                                    callbackProgressionFichierencours?.Invoke(totalBytesRead, fileLength);
                                }, TimeSpan.FromMilliseconds(100), null, "");
                            }
                            zipOS.CloseEntry();
                            ificencours++;
                            callbackProgressionFichierencours?.Invoke(100, 100);
                            callbackProgressionTotale?.Invoke(ificencours, iTotal);
                        }

                        zipOS.Finish();
                    }
                }

                if (!controle(zipFile))
                {
                    if (File.Exists(zipFile.FullName)) File.Delete(zipFile.FullName);
                    throw new BRIDATOException("Le fichier " + zipFile.FullName + " n'a pu être généré.");
                }
                callbackProgressionTotale?.Invoke(100, 100);

                CallbackSauvegardeZipTermine?.Invoke(newfichiers);
            }
            catch (Exception ex)
            {
                // Any failure, the signature check included, deletes the partly written archive
                // before the error is wrapped.
                if (File.Exists(zipFile.FullName)) File.Delete(zipFile.FullName);
                throw new BRIDATOException("Erreur lors de la création du Zip: " + ex.Message);
            }
        }

        /***************************
         * Méthodes de décompression
         **************************/
        // Vérification du zip
        private bool controle(FileInfo file)
        {
            try
            {
                // True only when the file exists and its first two bytes are the ASCII letters PK
                // that zip records start with; a missing file or any I/O error gives false.
                if (file == null || !File.Exists(file.FullName)) return false;
                using (FileStream fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] tableau = new byte[2];
                    fs.Position = 0; // position début fichier
                    fs.Read(tableau, 0, 2); // Lire les deux premiers octets du fichier
                    return (Encoding.ASCII.GetString(tableau) == "PK");
                }
            }
            catch { }
            return false;
        }
        // Chemin complet d'une entrée, contenu dans le répertoire de décompression
        private static string cheminDansRepertoire(DirectoryInfo repertoire, string cheminRelatif)
        {
            // A trailing separator is forced so that the prefix test cannot accept a sibling such
            // as C:\out2 for the base C:\out.
            string baseDir = Path.GetFullPath(repertoire.FullName);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;
            // GetFullPath resolves .. segments, so an entry named ../x.txt extracted into C:\out
            // becomes C:\x.txt, fails the prefix test and throws.
            string chemin = Path.GetFullPath(Path.Combine(baseDir, cheminRelatif));
            if (!chemin.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new BRIDATOException("Chemin d'entrée invalide dans le fichier Zip : " + cheminRelatif);
            return chemin;
        }
        // Décompression d'un fichier
        public void decompresseFichier(int indice, DirectoryInfo repertoire, bool conserveChemin = true)
        {
            // Extracts the entry at position indice, as stored in BRIDATOZipFile.indice; a
            // directory entry is accepted but writes nothing, and an existing file at the target
            // is overwritten.
            if (zipFile == null || !zipFile.Exists) throw new BRIDATOException("Le fichier zip n'est pas spécifié ou est inexistant.");
            using (FileStream fs = File.OpenRead(zipFile.FullName))
            {
                using (ICSharpCode.SharpZipLib.Zip.ZipFile zipData = new ICSharpCode.SharpZipLib.Zip.ZipFile(fs))
                {
                    if (!string.IsNullOrEmpty(password)) zipData.Password = password;
                    if (indice < 0 || indice >= zipData.Count) throw new BRIDATOException("Indice d'entrée invalide dans le fichier Zip.");
                    // Récupérer entrée
                    ZipEntry entry = zipData[indice];
                    if (entry.IsFile)
                    {
                        // Without conserveChemin the entry's folders are dropped and the file
                        // lands directly in repertoire.
                        string fileCheminRelatif = conserveChemin ? entry.Name : Path.GetFileName(entry.Name);
                        string cheminDecompresse = cheminDansRepertoire(repertoire, fileCheminRelatif);
                        string dossierDecompresseParent = Path.GetDirectoryName(cheminDecompresse);
                        if (!Directory.Exists(dossierDecompresseParent)) Directory.CreateDirectory(dossierDecompresseParent);

                        // Décompresser
                        byte[] buffer = new byte[4096];   // Stream copy buffer
                        using (Stream zipStream = zipData.GetInputStream(entry))
                        {
                            using (FileStream newFs = File.Create(cheminDecompresse)) // Output stream.
                            {
                                StreamUtils.Copy(zipStream, newFs, buffer);
                            }
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Extracts every file entry under directory, creating it and any subfolders as needed;
        /// directory entries only produce folders through the files they contain.
        /// </summary>
        public void decompresseAll(DirectoryInfo directory)
        {
            if (zipFile == null || !zipFile.Exists) throw new BRIDATOException("Le fichier zip n'est pas spécifié ou est inexistant.");
            directory.Refresh();
            if (!directory.Exists) directory.Create();
            ificencours = 0;
            callbackProgressionFichierencours?.Invoke(0, 0);

            using (FileStream fs = File.OpenRead(zipFile.FullName))
            {
                using (ICSharpCode.SharpZipLib.Zip.ZipFile zipData = new ICSharpCode.SharpZipLib.Zip.ZipFile(fs))
                {
                    if (!string.IsNullOrEmpty(password)) zipData.Password = password;
                    // iTotal counts all entries including directories, while ificencours counts
                    // only files, so the last overall report can stay below iTotal before the
                    // final (100,100).
                    int iTotal = (int)zipData.Count;
                    callbackProgressionTotale?.Invoke(0, iTotal);

                    var buffer = new byte[4096]; // Stream copy buffer

                    foreach (ZipEntry zipEntry in zipData)
                    {
                        if (zipEntry.IsFile)
                        {
                            callbackFichierEnCours?.Invoke(zipEntry.Name);
                            string cheminDecompresse = cheminDansRepertoire(directory, zipEntry.Name);
                            string dossierDecompresseRepertoire = Path.GetDirectoryName(cheminDecompresse);
                            if (!Directory.Exists(dossierDecompresseRepertoire)) Directory.CreateDirectory(dossierDecompresseRepertoire);

                            // Décompresser
                            using (Stream zipStream = zipData.GetInputStream(zipEntry))
                            {
                                using (var outStream = File.Create(cheminDecompresse))
                                {
                                    // Per-file progress is measured against the uncompressed size
                                    // recorded in the entry.
                                    long totalBytes = zipEntry.Size;
                                    StreamUtils.Copy(zipStream, outStream, buffer, (sender, e) =>
                                    {
                                        callbackProgressionFichierencours?.Invoke(e.Processed, totalBytes);
                                    }, TimeSpan.FromMilliseconds(100), null, "");
                                }
                            }
                            ificencours++;
                            callbackProgressionFichierencours?.Invoke(100, 100);
                            callbackProgressionTotale?.Invoke(ificencours, iTotal);
                        }
                    }
                    callbackProgressionTotale?.Invoke(100, 100);
                }
            }
        }

        // Récupérer le commentaire
        public string getCommentaire()
        {
            // Returns the archive-level comment, or an empty string when there is none.
            if (zipFile == null || !zipFile.Exists) throw new BRIDATOException("Le fichier zip n'est pas spécifié ou est inexistant.");
            using (FileStream fs = File.OpenRead(zipFile.FullName))
            {
                using (ICSharpCode.SharpZipLib.Zip.ZipFile zipData = new ICSharpCode.SharpZipLib.Zip.ZipFile(fs))
                {
                    return zipData.ZipFileComment ?? "";
                }
            }
        }
        // Le fichier zip est protégé par un password
        public bool isPassworded()
        {
            // Reports whether at least one entry is encrypted; the stored password plays no part.
            if (zipFile == null || !zipFile.Exists) throw new BRIDATOException("Le fichier zip n'est pas spécifié ou est inexistant.");
            using (FileStream fs = File.OpenRead(zipFile.FullName))
            {
                using (ICSharpCode.SharpZipLib.Zip.ZipFile zipData = new ICSharpCode.SharpZipLib.Zip.ZipFile(fs))
                {
                    foreach (ZipEntry zipEntry in zipData)
                    {
                        if (zipEntry.IsCrypted)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }
    }
}
