/*
 * Produces a short code string whose length the caller chooses.
 */
namespace Utility.Services.TinyUrl
{
    public interface IShortCodeGenerator
    {
        string Generate(int length);
    }
}
