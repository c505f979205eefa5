using System;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOWindevEvalTests
    {
        private const string Prototype = "using System; public class Calcul {{ public static long Executer(long n) {{ {0} }} }}";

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

            Assert.Contains("Int64 total = 0;Int64 i = 0;String s = \"ab\";Boolean b = true;Int64 montantRetour = 5;", code);
            Assert.Contains("for (i=1;i<=n;i++) {total = total + i;}", code);
            Assert.Contains("if (total > 100) {total = 0;} else if (total == 6) {total = total * 10;} else {total = -1;}", code);
            Assert.Contains("switch (n) {case (1):case ( 2):{total = total + s.Length;break;}case (3):{total = total + 2;break;}default : {total = 0;break;}}", code);
            Assert.Contains("while (total < 100) {total = total + montantRetour;}", code);
            Assert.Contains("for (int _wd_loop=0;_wd_loop<2;_wd_loop++) {total = total + 1;}while (true) {if (b) {total = total + 1000;}break;}return total;", code);
        }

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
            Assert.Equal(12.5m, BRIDATOWindevEval.EvalWindev<decimal>("montantRetour est un monétaire = 12.5\nRENVOYER montantRetour", "using System; public class C {{ public static decimal F() {{ {0} }} }}", "C", "F"));
        }

        [Fact]
        public void EvalDotNet_ExecuteOuDonneLErreurDeCompilation()
        {
            Assert.Equal("ab", BRIDATOWindevEval.EvalDotNet<string>("namespace N { public class C { public static string F(string a, string b) { return a + b; } } }", "N.C", "F", "a", "b"));

            var erreur = Assert.Throws<Exception>(() => BRIDATOWindevEval.EvalDotNet<int>("public class C { public static int F() { return x; } }", "C", "F"));
            Assert.StartsWith("Erreur de compilation: Ligne: 1, Numéro erreur: CS0103", erreur.Message);
        }
    }
}
