using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Payments.OpayoPayment.Data;

/// <summary>
/// Names the plugin's tables as its migration creates them.
/// </summary>
public class NameCompatibility : INameCompatibility
{
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(OpayoTransaction), "ZENDATRA_OpayoTransaction" },
        { typeof(OpayoRefund), "ZENDATRA_OpayoRefund" }
    };

    public Dictionary<(Type, string), string> ColumnName => new();
}
