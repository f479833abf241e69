/*
 * Contract for outcomes that carry a success flag and an exception.
 */
using System;

namespace JaldeLio.RDP.Client.Updater.General
{
    public interface IResult
    {
        bool Success { get; set; }

        Exception Error { get; set; }
    }
}
