// PLACEHOLDER: replaced by the real UploadProgressViewModel at merge.
using MeltaVik.Core;

namespace MeltaVik.ViewModels;

public class UploadProgressViewModel : ObservableObject
{
    public double ProgressPercent { get; }
    public bool IsDone { get; }
    public bool IsError { get; }
}
