/*
 * Defines four explicit integer codes nested inside the partial cSage100c class.
 */
namespace MivaLin
{
	using MSSDUtils;

	public partial class cSage100c {
		internal enum e_OrigemDocumento : int {
			/// <summary>
			/// Zero, so an unassigned field of this type defaults here.
			/// </summary>
			NaoIndicado = 0,
			NaoAplicavel = 1,
			Finalizado = 2,
			Preparacao = 3
		}
	}
}
