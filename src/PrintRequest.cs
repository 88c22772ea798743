/*
 * Declares a class whose only member is an empty parameterless constructor.
 */
namespace SelsaRo
{
    public class PrintRequest
    {
        public PrintRequest()
        {
        }
    }
}
