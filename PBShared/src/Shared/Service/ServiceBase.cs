using System;

namespace Melretro.Pointbackup.Shared.Service
{
    /// <summary>
    /// Base of every service implementation that an ISoaProvider hosts. The provider creates the
    /// instances itself, so a derived class needs a public parameterless constructor.
    /// </summary>
    public abstract class ServiceBase : MarshalByRefObject
    {
    }
}
