/*
 * Declares the three operations every command exposes: flag validation, execution with flags and
 * arguments, and usage output.
 */
using System.Collections.Generic;

namespace rmsql.Commands
{
    interface ICmd
    {
        uint Validate(string subCmd, Dictionary<string, List<string>> flags);
        uint Execute(string subCmd, Dictionary<string, List<string>> flags, string arguments);
        void Usage();
    }
}
