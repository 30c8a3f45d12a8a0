using System.Text.Json.Nodes;

namespace RalmeRo.Service.Engine;

/// Настройка протоколирования потоков в конфигурации движка.
///
/// Create пишет флаг вместе с размером кольца Capacity; IsOn понимает и
/// скалярный флаг, и словарь с полем enabled.
internal static class FlowlogSetting
{
    public const int Capacity = 2000;

    /// Размер кольца, записанный прежними сборками.
    private const long LegacyCapacity = 20000;

    /// <summary>
    /// Enabled entries always carry Capacity, so IsOn never mistakes a freshly written config for a
    /// LegacyCapacity one.
    /// </summary>
    public static JsonObject Create(bool on) => on
        ? new JsonObject { ["enabled"] = true, ["capacity"] = Capacity }
        : new JsonObject { ["enabled"] = false };

    /// Включено ли протоколирование.
    ///
    /// Скаляр — это сам флаг. Словарь включён, когда enabled равно true и
    /// размер кольца не равен прежнему LegacyCapacity; словарь без размера
    /// считается включённым.
    public static bool IsOn(JsonObject config)
    {
        // A scalar that is not a bool, such as a string, reads as off rather than throwing.
        if (config["flowlog"] is JsonValue scalar)
            return scalar.TryGetValue<bool>(out var on) && on;
        if (config["flowlog"] is JsonObject flowlog && flowlog["enabled"] is JsonValue enabledValue
                && enabledValue.TryGetValue<bool>(out var enabled))
        {
            if (!enabled) return false;
            // A dict with enabled true but capacity equal to LegacyCapacity reads as off; a
            // non-numeric capacity counts as on.
            return flowlog["capacity"] is not JsonValue capacity
                || !(capacity.TryGetValue<long>(out var value) && value == LegacyCapacity);
        }
        return false;
    }
}
