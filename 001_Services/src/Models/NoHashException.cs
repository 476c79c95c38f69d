/*
 * Exception carrying only a message, for an expected hash that is missing.
 */
using System;

namespace Services.Models
{
    public class NoHashException : Exception {
        public NoHashException(string message) : base(message) {
        }
    }
}
