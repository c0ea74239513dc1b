/*
 * Selects the converter's bipolar full-scale span, either ±5 V or ±1 V.
 */
namespace Pcie8586Probe.Models;

public enum InputRange
{
    PlusMinus5V = 0,
    PlusMinus1V = 1
}
