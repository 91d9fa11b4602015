/*
 * Carries the outcome of Backend.Post: whether it succeeded, and the response body or error text.
 */
namespace Syranex.Sdk.Network
{
    class Result
    {
        public string Value;
        public bool Succeed;
    }
}
