/*
 * Keeps local telemetry state in a file through the endpoint and treats that file as the source of
 * truth. Every public operation takes the instance lock and reloads the container with Read. If
 * nothing can be read, it creates and saves a new container. It then reads or changes one value,
 * and any change is written back as the whole container. The _localTelemetryContainer field holds
 * only the copy from the latest call and is replaced on the next one. The three
 * TelemetryCallBlockedBy checks compare those stored values with the current time or a caller's
 * threshold.
 */
using CytaLin.Commons.Interfaces;
using DrabeRex.Model.Telemetry.Local.Interfaces;
using DrabeRex.Model.Telemetry.Local.Models;
using DrabeRex.Model.Telemetry.Model;
using System;
using DrabeRex.Model.Helper;
using AlbeLix.Helper;

namespace DrabeRex.Model.Telemetry.Local
{
    public sealed class LocalTelemetryService : ILocalTelemetryService
    {
        /// <summary>
        /// Interface for writing telemetry to local endpoint.
        /// </summary>
        private readonly ILocalTelemetryEndpoint _localTelemetryEndpoint;

        /// <summary>
        /// Logger for telemetry.
        /// </summary>
        private readonly ICytaLin _logger;

        /// <summary>
        /// Local telemetry container containing local values.
        /// </summary>
        private LocalTelemetryContainer? _localTelemetryContainer;

        /// <summary>
        /// Local lock object
        /// </summary>
        private readonly object _dataLock = new();

        /// <summary>
        /// The arguments are stored as given; every public method calls the endpoint before
        /// anything else, so it must be set before any call.
        /// </summary>
        public LocalTelemetryService(ILocalTelemetryEndpoint localTelemetryEndpoint, ICytaLin logger)
        {
            _localTelemetryEndpoint = localTelemetryEndpoint;
            _logger = logger;
        }

        /// <summary>
        /// Adds a telemetry data point to the local telemetry container.
        /// </summary>
        public void AddTelemetryData(TelemetryDataPointBase telemetryDataPointBase)
        {
            // The guard runs before the lock, so a null point throws without reading or touching
            // the file.
            _ = Guard.ThrowIfNull(telemetryDataPointBase, nameof(telemetryDataPointBase));

            lock (_dataLock)
            {
                // Read returns null when the folder or file is missing or the zip cannot be
                // deserialized; the next step then supplies a new container.
                _localTelemetryContainer = _localTelemetryEndpoint.Read();
                CreateTelemetryContainerIfNecessary();

                _localTelemetryContainer!.AddTelemetryDataPoint(telemetryDataPointBase);

                // The whole container, new point included, is saved; Write catches its own
                // exceptions, so a failed save does not surface here.
                _localTelemetryEndpoint.Write(_localTelemetryContainer);
            }
        }

        /// <summary>
        /// Returns the object loaded in this call; changes a caller makes to it are not saved, and
        /// the next call's Read replaces it.
        /// </summary>
        public LocalTelemetryContainer? GetTelemetryContainer()
        {
            lock (_dataLock)
            {
                _localTelemetryContainer = _localTelemetryEndpoint.Read();

                CreateTelemetryContainerIfNecessary();
                return _localTelemetryContainer;
            }
        }

        public void ClearTelemetryContainerData()
        {
            lock (_dataLock)
            {
                _localTelemetryContainer = _localTelemetryEndpoint.Read();

                CreateTelemetryContainerIfNecessary();

                // Unlike ResetTelemetryContainer, this keeps the loaded container object and only
                // calls RemoveAllData on it before saving.
                _localTelemetryContainer!.RemoveAllData();
                _localTelemetryEndpoint.Write(_localTelemetryContainer);
            }
        }

        public void ResetTelemetryContainer()
        {
            lock (_dataLock)
            {
                // Clearing the field and deleting the file first leaves
                // CreateTelemetryContainerIfNecessary nothing to load, so it builds a new
                // container with a fresh random value and saves it.
                _localTelemetryContainer = null;

                _localTelemetryEndpoint.Delete();
                CreateTelemetryContainerIfNecessary();

                _localTelemetryEndpoint.Write(_localTelemetryContainer!);
            }
        }

        /// <summary>
        /// Gets UUID from containter.
        /// </summary>
        /// <returns>UUID</returns>
        public string? GetUuid()
        {
            lock (_dataLock)
            {
                _localTelemetryContainer = _localTelemetryEndpoint.Read();
                CreateTelemetryContainerIfNecessary();

                return _localTelemetryContainer!.Uuid;
            }
        }

        /// <summary>
        /// Sets UUID in containter.
        /// </summary>
        public void SetUuid(string uuid)
        {
            // The UUID is checked before the lock, so an invalid value is rejected without reading
            // the file.
            TelemetryHelper.ThrowIfNoUuid(uuid, nameof(uuid));

            lock (_dataLock)
            {
                _localTelemetryContainer = _localTelemetryEndpoint.Read();
                CreateTelemetryContainerIfNecessary();

                _localTelemetryContainer!.Uuid = uuid;

                _localTelemetryEndpoint.Write(_localTelemetryContainer);
            }
        }

        public bool TelemetryCallBlockedByRetryAfterHeader()
        {
            DateTime? retryAfterDateTime = GetRetryAfterDateTime();

            // Blocked only while the current local time is earlier than the stored retry time, and
            // never when none is stored; a retry time five minutes ahead makes Compare return a
            // negative value, so this returns true.
            return retryAfterDateTime.HasValue && DateTime.Compare(DateTime.Now, retryAfterDateTime.Value) < 0;
        }

        public bool TelemetryCallBlockedByNextUploadDateTime()
        {
            // Blocked while the current time is before the stored next upload time.
            return DateTime.Compare(DateTime.Now, GetNextLocalUploadDateTime()) < 0;
        }

        public bool TelemetryCallBlockedByFlowId(int threshold)
        {
            // The comparison is strict: with a threshold of 30, a FlowId of 31 blocks and a FlowId
            // of 30 does not.
            return GetFlowId() > threshold;
        }

        /// <summary>
        /// Gets FlowId from container.
        /// </summary>
        /// <returns>FlowId</returns>
        private int GetFlowId()
        {
            lock (_dataLock)
            {
                _localTelemetryContainer = _localTelemetryEndpoint.Read();
                CreateTelemetryContainerIfNecessary();

                return _localTelemetryContainer!.FlowId;
            }
        }

        /// <summary>
        /// Gets RetryAfter from container.
        /// </summary>
        /// <returns>RetryAfter</returns>
        private DateTime? GetRetryAfterDateTime()
        {
            lock (_dataLock)
            {
                _localTelemetryContainer = _localTelemetryEndpoint.Read();
                CreateTelemetryContainerIfNecessary();

                return _localTelemetryContainer!.RetryAfterDateTime;
            }
        }

        /// <summary>
        /// Sets RetryAfter in container.
        /// </summary>
        public void SetRetryAfterDateTime(DateTime dateTime)
        {
            lock (_dataLock)
            {
                _localTelemetryContainer = _localTelemetryEndpoint.Read();

                CreateTelemetryContainerIfNecessary();

                _localTelemetryContainer!.SetRetryAfter(dateTime);

                _localTelemetryEndpoint.Write(_localTelemetryContainer);
            }
        }

        /// <summary>
        /// Gets NextLocalUploadDateTime from container.
        /// </summary>
        /// <returns>NextLocalUploadDateTime</returns>
        private DateTime GetNextLocalUploadDateTime()
        {
            lock (_dataLock)
            {
                _localTelemetryContainer = _localTelemetryEndpoint.Read();
                CreateTelemetryContainerIfNecessary();

                return _localTelemetryContainer!.NextLocalUploadDateTime;
            }
        }

        /// <summary>
        /// Sets NextLocalUploadDateTime in containter.
        /// </summary>
        public void SetNextLocalUploadDateTime(DateTime dateTime)
        {
            lock (_dataLock)
            {
                _localTelemetryContainer = _localTelemetryEndpoint.Read();
                CreateTelemetryContainerIfNecessary();

                _localTelemetryContainer!.SetNextLocalUploadDateTime(dateTime);

                _localTelemetryEndpoint.Write(_localTelemetryContainer);
            }
        }

        /// <summary>
        /// Creates a new <see cref="LocalTelemetryContainer"/> if none is loaded
        /// and none can be read from the local endpoint.
        /// </summary>
        private void CreateTelemetryContainerIfNecessary()
        {
            // Callers set the field from Read, or to null in ResetTelemetryContainer, just before
            // this call, so it returns early whenever that Read found a container.
            if (_localTelemetryContainer != null) return;

            if (_localTelemetryEndpoint != null)
            {
                _localTelemetryContainer = _localTelemetryEndpoint.Read();
                if (_localTelemetryContainer == null)
                {
                    // Random.Next(1, 100) excludes its upper bound, so the constructor gets a
                    // value from 1 to 99; saving at once lets later reads find that same value.
                    _localTelemetryContainer = new LocalTelemetryContainer(new Random().Next(1, 100));
                    _localTelemetryEndpoint.Write(_localTelemetryContainer);
                }
            }
            else
            {
                _localTelemetryContainer = new LocalTelemetryContainer(new Random().Next(1, 100));
            }
        }
    }
}
