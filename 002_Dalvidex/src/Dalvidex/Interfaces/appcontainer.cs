/*
 * Declares the contracts between a hosting container and its applications. IDalvidexAppContainer
 * hands out controllers by license and reports progress. IDalvidexAppController starts, stops and
 * tracks replication for one app. IDalvidexApp exposes app-wide data, file utilities and a
 * location source. Hash algorithms come by name from a factory.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalvidex.Interfaces
{
    public interface IDalvidexApp
    {
        string AppPath { get; set; }
        string ApplicationName { get; set; }
        /// <summary>
        /// Company, Currency and User are typed Object, so callers must cast them to whatever the
        /// implementation returns.
        /// </summary>
        Object Company { get; }
        Object Currency { get; }
        Object User { get; }
        string EntIdColl { get; }
        string EntIdLevel { get; }
        string EntIdOwner { get; }
        string UserIdColl { get; }
        IDalvidexLocationSource LocationSource { get; set; }
        string CompeteFilename(string Filename);
        Object GetDbmsNode(string DbmsName);
        string DevelopObjectValue(Object Value, string Datemask);
        IDalvidexFileUtils FileUtils { get; }
    }

    public interface IDalvidexAppContainer
    {
        IDalvidexAppController GetApplication(string License);
        void AddLicense(string strDbLicense);

        void SetUpdateMessage(string Message);
        void StartProgress(double MaxValue);
        void UpdateProgress(double Value, string message="");
        void EndProgress(bool final=false);
        void OnOrientationChanged();
    }

    public interface IDalvidexAppController
    {
        bool IsRunning { get; }
        string AppPath { get; }
        string AppName { get; }
        string IconFile { get; }
        bool DatabasePresent { get; }
        Task<bool> RequestStop();
        Task<bool> StartUpdateCycle();
        void EndUpdateCycle(string StatusMessage);
        void StopReplicator();
        void ReplicationCycleEnded(List<string> AffectedTables);
        bool IsReplicating();
    }

    public interface IDalvidexHashAlgorithm
    {
        byte[] CreateHash(byte[] Source);
    }

    public interface IDalvidexHashFactory
    {
        /// <summary>
        /// The algorithm is picked by a string name, and the contract does not say what happens
        /// when the name is unknown.
        /// </summary>
        IDalvidexHashAlgorithm GetHashAlgorithm(string AlgName);
    }

    public interface IDalvidexLocationSource
    {
        bool IsRunning { get; }
        double Latitude { get; }
        double Longitude { get; }
        double Altitude { get; }
        double Heading { get; }
        double Speed { get; }
        double Accuracy { get; }
        /// <summary>
        /// The coordinate properties are plain doubles with no null state, so ValidPosition is the
        /// only member here that tells whether they hold a real position.
        /// </summary>
        bool ValidPosition { get; }
        DateTime PositionDateTime { get; }
    }
}
