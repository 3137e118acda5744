/*
 * Ties one logged call to a module name under an integer Id.
 */
namespace MelviLin.Models.Logging
{
    public class LogModule
    {
        public int Id { get; set; }
        public LogDTO Log { get; set; }
        public string Module { get; set; }
    }
}
