// Stand-in: a module of the main module's own, stored for another application than 49.
namespace EcrPrintCommon
{
	public static class Titlu
	{
		public static string Aplicatie(bool isSenior)
		{
			return isSenior ? "ECRPrint" : "NexusPrint";
		}
	}
}
