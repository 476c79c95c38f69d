/*
 * Exception carrying only a message, for a serial that has expired.
 */
using System;

namespace Services.Models
{
    public class SerialExpiredException : Exception {
        public SerialExpiredException(string message) : base(message) {
        }
    }
}
