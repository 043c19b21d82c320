/*
 * Numbers the roles a message recipient can take, originator, to, cc and bcc.
 */
namespace CompanionLogCollector
{
    public enum HowTo
    {
        MAPI_ORIG = 0,
        MAPI_TO = 1,
        MAPI_CC = 2,
        MAPI_BCC = 3
    }
}
