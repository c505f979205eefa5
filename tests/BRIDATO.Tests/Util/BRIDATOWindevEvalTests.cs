/*
 * Tests BRIDATOWindevEval on WL source. ConvertirWLEnDotNet translates it into C# statements
 * placed inside a prototype, EvalWindev compiles that source and runs the named static method with
 * the remaining arguments, and EvalDotNet compiles and runs C# source directly. Results come back
 * typed as T. Compile errors surface as a plain Exception.
 */
using System;
using System.Globalization;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOWindevEvalTests
    {
        /// <summary>
        /// Composite format string: {0} receives the translated body, and the doubled braces become
        /// literal braces once it is formatted.
        /// </summary>
        private const string Prototype = "using System; public class Calcul {{ public static long Executer(long n) {{ {0} }} }}";

        /// <summary>
        /// One script that uses declarations, POUR, SI with SINON SI, SELON with a multi-value CAS,
        /// TANTQUE, a counted BOUCLE and an endless BOUCLE left with SORTIR.
        /// </summary>
        private const string CodeWL = @"total est un entier = 0
i est un entier
s est une chaîne = ""ab""
b est un booléen = true
montantRetour est un entier = 5
POUR i = 1 A n
	total = total + i // somme
FIN
SI total > 100 ALORS
	total = 0
SINON SI total = 6
	total = total * 10
SINON
	total = -1
FIN
SELON n
	CAS 1, 2
		total = total + s.Length
	CAS 3
		total = total + 2
	AUTRE CAS
		total = 0
FIN
TANTQUE total < 100
	total = total + montantRetour
FIN
BOUCLE (2)
	total = total + 1
FIN
BOUCLE
	SI b ALORS total = total + 1000
	SORTIR
FIN
renvoyer total";

        [Fact]
        public void ConvertirWLEnDotNet_DonneDuCSharp()
        {
            string code = BRIDATOWindevEval.ConvertirWLEnDotNet(CodeWL, Prototype);

            // entier becomes Int64, chaîne String, booléen Boolean. A declaration without a value
            // gets 0, and statements are joined without line breaks.
            Assert.Contains("Int64 total = 0;Int64 i = 0;String s = \"ab\";Boolean b = true;Int64 montantRetour = 5;", code);
            // The trailing "// somme" comment is dropped from the loop body.
            Assert.Contains("for (i=1;i<=n;i++) {total = total + i;}", code);
            Assert.Contains("if (total > 100) {total = 0;} else if (total == 6) {total = total * 10;} else {total = -1;}", code);
            // "CAS 1, 2" becomes two case labels; the space after the comma stays inside "( 2)".
            Assert.Contains("switch (n) {case (1):case ( 2):{total = total + s.Length;break;}case (3):{total = total + 2;break;}default : {total = 0;break;}}", code);
            Assert.Contains("while (total < 100) {total = total + montantRetour;}", code);
            // A counted BOUCLE uses the counter _wd_loop, a bare BOUCLE becomes while (true), and
            // SORTIR becomes break.
            Assert.Contains("for (int _wd_loop=0;_wd_loop<2;_wd_loop++) {total = total + 1;}while (true) {if (b) {total = total + 1000;}break;}return total;", code);
        }

        /// <summary>
        /// Trace for n=1: the sum is 1, SINON sets -1, CAS 1 adds "ab".Length to give 1, TANTQUE
        /// adds 5 twenty times to give 101, BOUCLE (2) gives 103 and the last loop adds 1000 for
        /// 1103. For n=3: 6 becomes 60, then 62, 102, 104 and 1104. For n=5: 15 becomes -1, then
        /// AUTRE CAS gives 0, TANTQUE stops at 100, then 102 and 1102.
        /// </summary>
        [Theory]
        [InlineData(1, 1103)]
        [InlineData(3, 1104)]
        [InlineData(5, 1102)]
        public void EvalWindev_CompileEtExecute(long n, long attendu)
        {
            Assert.Equal(attendu, BRIDATOWindevEval.EvalWindev<long>(CodeWL, Prototype, "Calcul", "Executer", n));
        }

        [Fact]
        public void EvalWindev_MonetaireAvecDecimales()
        {
            // monétaire maps to decimal, and an upper-case RENVOYER is accepted.
            Assert.Equal(12.5m, BRIDATOWindevEval.EvalWindev<decimal>("montantRetour est un monétaire = 12.5\nRENVOYER montantRetour", "using System; public class C {{ public static decimal F() {{ {0} }} }}", "C", "F"));
        }

        /// <summary>
        /// The cases cover keywords in any case (a, pas), Vrai and Faux, "sont des" multiple
        /// declarations, END as a block end, nested BOUCLE, the "? SINON" conditional, and names
        /// that begin with keywords (retourX, finale, sinonX, boucleMax, tantqueY). They also cover
        /// "//" inside a string being kept. The step case sums 0+2+4+6 = 12. The first case expects
        /// an int because the literal 1 is returned directly, while entier values come back as
        /// long.
        /// </summary>
        [Theory]
        [InlineData("x est un entier\nrenvoyer 1", 1)]
        [InlineData("t est un entier = 1\nSI t = 1 ALORS\nSELON t\nCAS 1\nt = 5\nFIN\nFIN\nt = t + 1\nrenvoyer t", 6L)]
        [InlineData("retourX est un entier = 2\nretourX = retourX + 1\nrenvoyer retourX", 3L)]
        [InlineData("r est un réel = 2.5\nrenvoyer r * 2", 5d)]
        [InlineData("b est un booléen = Vrai\nc est un booléen = Faux\nrenvoyer b && !c", true)]
        [InlineData("a, b sont des entiers = (1,2)\nrenvoyer a + b", 3L)]
        [InlineData("t est un entier = 0\nSI t = 0 ALORS\nt = 4\nEND\nrenvoyer t", 4L)]
        [InlineData("nbPAS est un entier = 6\nt est un entier = 0\nPOUR i = 0 a nbPAS pas 2\nt = t + i\nFIN\nrenvoyer t", 12L)]
        [InlineData("t est un entier = 0\nBOUCLE(2)\nBOUCLE(3)\nt = t + 1\nFIN\nFIN\nrenvoyer t", 6L)]
        [InlineData("a est un entier = 2\nt est un entier = 0\nt = a = 2 ? 7 SINON 8\nrenvoyer t", 7L)]
        [InlineData("finale est un entier = 3\nt est un entier = 0\nSI t = 0 ALORS\nfinale = finale + 1\nt = finale\nFIN\nrenvoyer t", 4L)]
        [InlineData("s est une chaîne\ns = \"http://x\" // adresse\nrenvoyer s", "http://x")]
        [InlineData("boucleMax est un entier = 1\nsinonX est un entier = 2\ntantqueY est un entier = 3\nboucleMax = boucleMax + sinonX\nsinonX = 0\ntantqueY = tantqueY + boucleMax\nrenvoyer tantqueY", 6L)]
        public void EvalWindev_DonneLeResultatEnCultureFrancaise(string codeWL, object attendu)
        {
            var culture = CultureInfo.CurrentCulture;
            // Runs under fr-FR, whose decimal separator is a comma, so literals such as 2.5 must
            // still be read as numbers.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try {
                Assert.Equal(attendu, BRIDATOWindevEval.EvalWindev<object>(codeWL, "using System; public class C {{ public static object F() {{ {0} }} }}", "C", "F"));
            } finally {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void EvalDotNet_ExecuteOuDonneLErreurDeCompilation()
        {
            // EvalDotNet takes complete source, a namespace-qualified class name, the method name
            // and its arguments.
            Assert.Equal("ab", BRIDATOWindevEval.EvalDotNet<string>("namespace N { public class C { public static string F(string a, string b) { return a + b; } } }", "N.C", "F", "a", "b"));

            var erreur = Assert.Throws<Exception>(() => BRIDATOWindevEval.EvalDotNet<int>("public class C { public static int F() { return x; } }", "C", "F"));
            Assert.StartsWith("Erreur de compilation: Ligne: 1, Numéro erreur: CS0103", erreur.Message);
        }
    }
}
