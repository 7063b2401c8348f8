/*
 * Pairs an async output type tag with a result payload laid out as CreatePartitionResult.
 */
using System;
using Ralrelia.Guest.Core.Services.Vds;

namespace Ralrelia.Guest.Core.Services.Vds.Marshallers
{
    internal struct AsyncOutput
    {
        public AsyncOutputType Type;
        public CreatePartitionResult Union;
    }
}
