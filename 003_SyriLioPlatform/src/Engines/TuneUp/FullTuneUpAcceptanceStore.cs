/*
 * Declares the four states a full tune-up operation can report, from Pending to Completed or
 * Failed.
 */
using System.Text.Json;

namespace SyriLio.Platform.Engines.TuneUp;

public enum FullTuneUpOperationStatus
{
    Pending,
    Running,
    Completed,
    Failed
}
