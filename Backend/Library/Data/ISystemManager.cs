/*
 * Declares the system manager's container and log, and the marker interfaces of the data
 * components.
 */
using ALNEVIO.RSProduction.Framework.Infrastructure;
using System;
using Unity;

namespace Library.Data
{
    public interface ISystemManager
    {
        IUnityContainer Container { get; }
        ILog Log { get; }
    }

    public interface IDataRepository
    {
    }

    public interface IUserManager
    {
    }

    public interface IDataManager
    {
        Guid ComponentId { get; }
    }
}
