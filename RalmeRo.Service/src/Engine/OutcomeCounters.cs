namespace RalmeRo.Service.Engine;

/// Память о счётчиках исходов: по накопительным значениям выдаёт приращения
/// с прошлого чтения.
internal sealed class OutcomeCounters
{
    private ulong _ok;
    private ulong _failed;

    public void Reset() { _ok = 0; _failed = 0; }

    /// Приращение исходов с прошлого чтения — в пределах int. Если счётчики
    /// источника сбросились (значение меньше прежнего), приращение нулевое.
    public (int ok, int failed) Next(ulong ok, ulong failed)
    {
        // If either source counter went backwards both deltas are zero, yet the new values still
        // become the baseline; for example a prior 10 and a new 3 give (0, 0) and store 3.
        var delta = ok < _ok || failed < _failed
            ? (0, 0)
            : ((int)Math.Min(ok - _ok, int.MaxValue),
               (int)Math.Min(failed - _failed, int.MaxValue));
        _ok = ok;
        _failed = failed;
        return delta;
    }
}
