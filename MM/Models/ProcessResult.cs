/*
 * Outcome of a request as shown to the user; DoMaintenance puts HTML markup in Message.
 */
namespace MM.Models
{
    public class ProcessResult
    {
        public string Message { get; set; }
        public bool Successful { get; set; }
        public string cssClass { get; set; }
        public string MMComputerName { get; set; }
        public string TaskName { get; set; }
    }
}
