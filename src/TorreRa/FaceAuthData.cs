/*
 * Carries one settable string, authNo, which stays null until assigned and is never checked.
 */
namespace TorreRa
{
    class FaceAuthData
    {
        public string authNo { get; set; }
    }
}
