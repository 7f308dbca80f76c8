/*
 * Carries an error's type, message and trace as three public string fields.
 */
namespace Nornenor.ZalviBex.Server
{
    public class CommandError
    {
        public string type;
        public string message;
        public string trace;
    }
}
