/*
 * Holds the data of one error report, which EnvoyerErreurInattendue serializes before sending.
 * Required marks the fields that validation treats as mandatory. Equality compares seven fields
 * and ignores TypeAlerte, IdDossier and ListeFichiers, so reports differing only in those fields
 * count as equal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using static BRIDATO.Util.BRIDATOInformationClient;

namespace BRIDATO.Util
{
    [Serializable]
    public class BRIDATOModelErreurInattendue
    {
        public BRIDATOEnumTypeAlerte TypeAlerte { get; set; }

        /// <summary>
        /// This converter attribute comes from System.Text.Json, so it applies where that
        /// serializer handles the model.
        /// </summary>
        [Required]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public BRIDATOInformationClient.BRIDATOEnumProgramme Programme { get; set; }

        [Required]
        public string Version { get; set; }

        [Required]
        public string NomCabinet { get; set; }

        public string Collaborateur { get; set; }

        public string Origine { get; set; }

        public string CodeDossier { get; set; }

        public long IdDossier { get; set; }

        [Required]
        public string Message { get; set; }

        public List<BRIDATOModelFichier> ListeFichiers { get; set; }

        public enum BRIDATOEnumTypeAlerte
        {
            Erreur,
            Information,
        }

        /// <summary>
        /// String fields compare ordinally, and two nulls count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is BRIDATOModelErreurInattendue erreurInattendue))
                return false;

            return this.Programme == erreurInattendue.Programme &&
                this.Version == erreurInattendue.Version &&
                this.NomCabinet == erreurInattendue.NomCabinet &&
                this.Origine == erreurInattendue.Origine &&
                this.CodeDossier == erreurInattendue.CodeDossier &&
                this.Message == erreurInattendue.Message &&
                this.Collaborateur == erreurInattendue.Collaborateur;
        }

        // override object.GetHashCode
        public override int GetHashCode()
        {
            // Same fields as Equals, so equal reports hash alike in sets and dictionaries.
            return (Programme, Version, NomCabinet, Origine, CodeDossier, Message, Collaborateur).GetHashCode();
        }
    }
}
