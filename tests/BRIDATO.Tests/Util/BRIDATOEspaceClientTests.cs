/*
 * Runs the customer-portal client against a local portal stub. The stub is created per test
 * instance and disposed after. The tests check programme id lookup, the compatibility message,
 * version queries, account lookup by login, the readme text and error answers. The expected ids,
 * versions and texts are those the stub serves for the given inputs.
 */
using System;
using BRIDATO.Stubs;
using BRIDATO.Util;
using Xunit;
using static BRIDATO.Util.BRIDATOEspaceClient;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOEspaceClientTests : IDisposable
    {
        private readonly EspaceClientStub _portail = new EspaceClientStub();
        private readonly BRIDATOEspaceClient _client;

        public BRIDATOEspaceClientTests()
        {
            // The client only receives the stub's base URL, so each test talks to its own stub.
            _client = new BRIDATOEspaceClient(_portail.UrlServeur);
        }

        public void Dispose() => _portail.Dispose();

        [Fact]
        public void RecupererIdProgrammes_DonneLesIdsDesNomsConnus()
        {
            BRIDATOProgramme[] programmes = _client.RecupererIdProgrammes(new[] { "ACDCompta", "Inconnu", "ACDPaie" });

            // Unknown names are dropped rather than given a placeholder: three names yield two
            // ids, in request order.
            Assert.Equal(new long[] { 11, 12 }, Array.ConvertAll(programmes, p => p.idProgramme));
        }

        [Fact]
        public void TesterCompatibilite_ConstruitLeMessageDesProgrammesAMettreAJour()
        {
            BRIDATOProgrammeCompatibilite controle = _client.TesterCompatibilite(new BRIDATOProgrammeCompatibilite
            {
                adrId = 4021,
                versionsProgrammes = new[] { new BRIDATOProgramme { idProgramme = 11, version = "3.9.0" }, new BRIDATOProgramme { idProgramme = 12, version = "5.0.1" } }
            });

            Assert.False(controle.estCompatible);
            // Only ACDPaie gets an update line; the header and each line end with
            // Environment.NewLine, so the text ends with one.
            Assert.Equal("Les versions des vos programmes ne sont pas compatibles." + Environment.NewLine
                + "Veuillez mettre à jour votre programme ACDPaie en version 3.10.0." + Environment.NewLine, controle.message);
        }

        [Fact]
        public void RecupererDerniereVersionEtVersionDuContrat()
        {
            BRIDATOProgrammeVersion demande = new BRIDATOProgrammeVersion { adrId = 4021, numeroContrat = "CT-0042", idProgramme = 11 };

            Assert.Equal("3.10.0", _client.RecupererDerniereVersion(demande).version);
            // The same request object answers two questions: the latest release, and the version
            // tied to contract CT-0042.
            Assert.Equal("3.2.0", _client.RecupererVersionProgramme(demande).version);
        }

        [Fact]
        public void RecupererAdrIdClient_MauvaisMotDePasseNeDonneAucunCompte()
        {
            Assert.Equal(4021, _client.RecupererAdrIdClient("cabinet.martin", "Martin#2024"));
            // The two passwords differ only in the case of one letter, so the check is
            // case-sensitive; no matching account surfaces as ArgumentOutOfRangeException, not as
            // a default id.
            Assert.Throws<ArgumentOutOfRangeException>(() => _client.RecupererAdrIdClient("cabinet.martin", "martin#2024"));
        }

        [Fact]
        public void RecupererLienLisezMoi_VideSiProgrammeInconnuOuServeurInjoignable()
        {
            Assert.Equal("ACDPaie 3.2.0 : bulletins de paie au format 2024.", _client.RecupererLienLisezMoi("ACDPaie", "3.2.0"));
            Assert.Equal("", _client.RecupererLienLisezMoi("Inconnu", "3.2.0"));
            // An unknown programme and an unreachable server (nothing listens on port 1) both give
            // an empty string instead of an exception.
            Assert.Equal("", new BRIDATOEspaceClient("http://127.0.0.1:1").RecupererLienLisezMoi("ACDPaie", "3.2.0"));
        }

        [Fact]
        public void ReponseEnErreurLeveBRIDATOException()
        {
            // For contract CT-9999 the stub answers with an error, which the client must turn into
            // BRIDATOException.
            Assert.Throws<BRIDATOException>(() => _client.RecupererVersionProgramme(new BRIDATOProgrammeVersion { adrId = 4021, numeroContrat = "CT-9999", idProgramme = 11 }));
        }
    }
}
