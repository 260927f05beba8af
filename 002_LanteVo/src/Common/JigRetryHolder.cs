/*
 * Holds a replaceable shared instance whose UpdateAllRetry method has an empty body.
 */
namespace LanteVo.Common
{
    class JigRetryHolder
    {
        public static JigRetryHolder Instance { set; get; } = new JigRetryHolder();
        public void UpdateAllRetry()
        {
        }
    }
}
