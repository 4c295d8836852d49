// PLACEHOLDER: replaced by the real BitrateMode at merge.
namespace MeltaVik.Models;

public enum BitrateMode { Crf, Cbr }
