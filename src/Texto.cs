/*
 * Holds the fixed English texts the mod shows and formats the three that carry numbers. For
 * example, Grade(3, 3) gives "Planting grid: 3 x 3", and Plantadas(7, 9, Sementes) gives "Planted
 * 7 of 9: not enough seeds".
 */
namespace Weltalix
{
    /// <summary>Os textos que o mod mostra.</summary>
    internal static class Texto
    {
        internal const string Pronta = "Fully grown";
        internal const string Sementes = "not enough seeds";
        internal const string Estamina = "not enough stamina";
        internal const string Durabilidade = "tool is broken";
        internal const string ColherEmArea = "Harvest area";

        internal static string Crescendo(int porcento, string falta) =>
            string.Format("Growing: {0}% ({1} left)", porcento, falta);

        internal static string Grade(int linhas, int colunas) =>
            string.Format("Planting grid: {0} x {1}", linhas, colunas);

        internal static string Plantadas(int plantou, int tentou, string motivo) =>
            string.Format("Planted {0} of {1}: {2}", plantou, tentou, motivo);
    }
}
