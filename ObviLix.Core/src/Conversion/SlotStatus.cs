/*
 * Pairs a state with an optional current file, both settable only at initialization.
 */
namespace ObviLix.Core.Conversion;
public class SlotStatus
{
    public SlotState State { get; init; }
    public string? CurrentFile { get; init; }
}
public enum SlotState { Idle, Processing, Done }
