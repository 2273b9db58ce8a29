/*
 * Probes how the file system at fileName stores last-write times by writing a known time, reading
 * it back and deleting the file, then keeps a Round function that maps other times to that
 * precision.
 */
namespace Histcopy.Files;

internal class FileDate {
    public readonly Func<DateTime, DateTime> Round;

    public FileDate(string fileName) {
        var file = new FileInfo(fileName);
        if (!file.Exists)
            file.Create().Close();

        var now = DateTime.Today.AddTicks(11);
        file.LastWriteTime = now;
        file.Refresh();
        var delta = file.LastWriteTime.Ticks - now.Ticks;
        file.Delete();

        // The probe is 11 ticks past midnight, so a delta of -11 means whole seconds are stored
        // and -1 means multiples of 10 ticks.
        if (delta < -1) {
            this.Round = date => new(date.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, date.Kind);
        } else if (delta == -1) {
            this.Round = date => new(date.Ticks / 10 * 10, date.Kind);
        } else if (delta > 0) {
            this.Round = date => new((date.Ticks + 19999999) / 20000000 * 20000000, date.Kind);
        } else {
            this.Round = date => date;
        }
    }
}
