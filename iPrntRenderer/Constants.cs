/*
 * Exposes the converter's success code under the shorter name ERR_OK.
 */
namespace iPrntRenderer
{
    public class Constants
    {
        public const int ERR_OK = Global.GlobalErrors.SUCCESS_OK;
    }
}
