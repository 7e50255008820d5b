/*
 * Payload kinds, where default(PayloadType) is UserLogin because it is zero.
 */
namespace VeldeDex.Common.EventHub
{
    internal enum PayloadType
    {
        UserLogin = 0,
        /// <summary>
        /// Members without a value count up as 1, 2 and 3.
        /// </summary>
        SessionLaunch,
        SessionLogin,
        AppStart,
    }
}
