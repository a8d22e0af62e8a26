/*
 * Times repeated TCP connects to a relay candidate and stores loss, median, 95th percentile and
 * jitter on it, which ParticipantScore folds into one number.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace FenvaTra;

public static class RelayProbeService
{
    public static async Task ProbeAsync(RelayCandidate candidate, int samples = 10, CancellationToken token = default)
    {
        var timings = new List<double>();
        for (var i = 0; i < samples; i++)
        {
            token.ThrowIfCancellationRequested();
            using var tcp = new TcpClient();
            var watch = Stopwatch.StartNew();
            try
            {
                using var sampleTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each attempt gets two seconds; that timeout counts as a lost sample, while
                // cancelling the caller's token propagates.
                sampleTimeout.CancelAfter(TimeSpan.FromSeconds(2));
                await tcp.ConnectAsync(candidate.Host, candidate.Port, sampleTimeout.Token);
                watch.Stop();
                timings.Add(watch.Elapsed.TotalMilliseconds);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (SocketException) { }
        }
        var sorted = timings.Order().ToList();
        // Failed attempts count as loss: 7 successes out of 10 give 0.3.
        candidate.LossRatio = 1.0 - timings.Count / (double)samples;
        candidate.MedianMs = Percentile(sorted, 0.5);
        candidate.P95Ms = Percentile(sorted, 0.95);
        // Jitter is the mean absolute change between consecutive successful timings in measured
        // order, not sorted order.
        candidate.JitterMs = timings.Count < 2
            ? 0
            : timings.Zip(timings.Skip(1), (a, b) => Math.Abs(b - a)).Average();
        candidate.LastTest = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Median 40, jitter 5 and loss 0.1 give 40 + 10 + 50 = 100.
    /// </summary>
    public static double ParticipantScore(RelayCandidate candidate) =>
        candidate.MedianMs + 2 * candidate.JitterMs + 500 * candidate.LossRatio;

    private static double Percentile(IReadOnlyList<double> values, double percentile)
    {
        if (values.Count == 0) return 0;
        // Linear interpolation between ranks: ten values at 0.95 give position 8.55, so values[8]
        // plus 0.55 of the gap to values[9]. Empty input yields 0.
        var position = (values.Count - 1) * percentile;
        var lower = (int)Math.Floor(position);
        var upper = (int)Math.Ceiling(position);
        return lower == upper ? values[lower] : values[lower] + (values[upper] - values[lower]) * (position - lower);
    }
}
