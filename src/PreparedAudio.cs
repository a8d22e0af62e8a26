/*
 * Pairs a prepared audio file path with its list of peak values.
 */
using System.Net.Http;
using NAudio.Wave;

namespace FenvaTra;

sealed record PreparedAudio(string Path, IReadOnlyList<double> Peaks);
