namespace BRIDATO.Util.Cls
{
    /// <summary>
    /// Enregistrement de paramètre manipulé par IACDParametres
    /// </summary>
    public interface IACDEnrParametre
    {
    }
}
