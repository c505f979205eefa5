/*
 * Checks that BRIDATOAssemblyResolver.Initialiser lets a culture-qualified load find an assembly
 * stored in a subdirectory named after it under the application base directory. The test compiles
 * an empty class into that folder with CodeDom, loads it as fr-FR, compares the resolved path, and
 * deletes the folder afterwards.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using BRIDATO.Util;
using Microsoft.CSharp;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOAssemblyResolverTests
    {
        [Fact]
        public void Initialiser_TrouveLAssemblyDansLeSousRepertoireASonNom_EnRemontantLesCultures()
        {
            // The GUID makes the name unique, so no earlier load in the process can satisfy the
            // request.
            string nom = "ResoluT5_" + Guid.NewGuid().ToString("N");
            string repertoire = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nom);
            Directory.CreateDirectory(repertoire);
            try
            {
                var parametres = new CompilerParameters { OutputAssembly = Path.Combine(repertoire, nom + ".dll") };
                var resultat = new CSharpCodeProvider().CompileAssemblyFromSource(parametres, "public class Resolu { }");
                Assert.Empty(resultat.Errors);

                BRIDATOAssemblyResolver.Initialiser();

                // Mono trouve seul <base>/<nom>/<nom>.dll ; demandée en fr-FR, il ne cherche que sous <base>/fr-FR/,
                // et seul le resolver remonte fr-FR, fr puis la racine
                Assert.Equal(Path.Combine(repertoire, nom + ".dll"), Assembly.Load(nom + ", Culture=fr-FR").Location);
            }
            finally
            {
                Directory.Delete(repertoire, true);
            }
        }
    }
}
