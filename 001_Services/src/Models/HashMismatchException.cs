/*
 * Exception carrying only a message, for a hash that does not match.
 */
using System;

namespace Services.Models
{
    public class HashMismatchException : Exception {
        public HashMismatchException(string message) : base(message) {
        }
    }
}
