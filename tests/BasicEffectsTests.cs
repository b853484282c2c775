/*
 * Checks two in-place effects on a channels-by-samples buffer: a three-point moving average, and a
 * band limit that zeroes samples outside the range.
 */
using XnaSynth.PostProcessors;
using Xunit;

public class BasicEffectsTests
{
    [Fact]
    public void AverageSmoothsEachChannelFromUnsmoothedNeighbours()
    {
        // Each end averages two samples, so (0 + 9) / 2 = 4.5. Row one keeps 3 at index 2 because
        // the average uses the original 9, not the smoothed value.
        float[,] buffer = { { 0, 9, 0, 0 }, { 0, 3, 6, 9 } };
        BasicEffects.Average(buffer);
        Assert.Equal(new float[,] { { 4.5f, 3, 3, 0 }, { 1.5f, 3, 6, 7.5f } }, buffer);
    }

    [Fact]
    public void FilterZeroesSamplesOutsideTheLimitsAndKeepsTheLimits()
    {
        float[,] buffer = { { -0.9f, -0.5f, 0.2f, 0.5f, 0.9f } };
        BasicEffects.Filter(buffer, -0.5f, 0.5f);
        Assert.Equal(new float[,] { { 0, -0.5f, 0.2f, 0.5f, 0 } }, buffer);
    }
}
