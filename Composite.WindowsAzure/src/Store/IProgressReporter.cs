/*
 * Holds progress as Current against Max, with parent links so reporters can nest.
 */
namespace Composite.WindowsAzure.Store
{
    public interface IProgressReporter
    {
        int Current { get; set; }
        int Max { get; set; }

        void ReportProgress(int? current = null, int? max = null);
        IProgressReporter Parent { get; set; }
        void Add(IProgressReporter child);
    }
}
