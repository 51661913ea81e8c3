/*
 * Email recipient kinds, numbered 0, 1 and 2 in declared order.
 */
namespace Zalneza.Common.WebAppFramework.Mail
{
    public enum EmailRecipientTypes
    {
        ERT_TO = 0,
        ERT_CARBON_COPY,
        ERT_BLIND_CARBON_COPY
    }
}
