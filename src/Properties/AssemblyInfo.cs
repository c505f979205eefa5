using System.Runtime.CompilerServices;

// Les tests atteignent les outils internes de la connexion (tables, checksum) que la bibliothèque garde pour elle
[assembly: InternalsVisibleTo("BRIDATO.Tests")]
