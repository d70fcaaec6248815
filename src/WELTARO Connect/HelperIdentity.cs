/*
 * Holds one fixed hexadecimal hash string as a public constant.
 */
namespace Weltaro.Connect
{
    public static class HelperIdentity
    {
        public const string Hash = "cfd7125011ca34c8ac69288a81a7db432723cccbfe9ce780bcf54f58cc5686ae";
    }
}
