/*
 * SCE_MIG_OK is zero, and the other members are negative values from -1 to -5.
 */
namespace LanteVo.Library
{
    /// <summary>
    /// ErroCode
    /// </summary>
    public enum ErrorCode
    {
        SCE_MIG_OK = 0,
        SCE_MIG_EFMT = -1,
        SCE_MIG_ENOENT = -2,
        SCE_MIG_ESIGN = -3,
        SCE_MIG_EINVAL = -4,
        SCE_MIG_ENOSPC = -5,
    }
}
