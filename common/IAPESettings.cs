/*
 * Server address and login that the task pane reads and writes.
 */
namespace APEWordAddInCommon
{
    public interface IAPESettings
    {
        string Server { get; set; }
        string Email { get; set; }
        string Password { get; set; }
    }
}
