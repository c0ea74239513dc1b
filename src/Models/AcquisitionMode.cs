/*
 * Selects endless streaming, or a stream that ends after a fixed sample count.
 */
namespace Pcie8586Probe.Models;

public enum AcquisitionMode
{
    Continuous = 0,
    Finite = 1
}
