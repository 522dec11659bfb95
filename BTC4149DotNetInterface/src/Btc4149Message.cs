/*
 * Pairs a message number with raw payload bytes in two fields.
 */
using System;

namespace BTC4149DotNetInterface
{
    public class Btc4149Message
    {
        public MessageNumberEnum MessageNumber;

        public Byte[] PayloadBytes;
    }// class Btc4149Message
}
