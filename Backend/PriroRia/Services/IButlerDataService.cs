/*
 * Declares what the butler uses to reach its data: connecting, configuring, reading jobs and job
 * descriptions, and reporting job and butler status.
 */
using ALNEVIO.RSProduction.Butler.Common;
using System;
using System.Collections.Generic;

namespace PriroRia.Services
{
    public interface IButlerDataService
    {
        Guid? Connect();
        void Configure();
        void UpdateJob(IJob job);
        IJobDescription GetJobDescription(Guid id);
        IEnumerable<IJob> GetNotExecutedJobs();
        void UpdateButlerStatus(IButlerStatus status = null);
    }
}
