/*
 * Declares a sealed exception type that only passes its message to Exception.
 */
using System;

namespace BrateTor.Sim;

public sealed class SaveFormatException(string message) : Exception(message);
