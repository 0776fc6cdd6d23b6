// Replacement of the maker's lw.system.job_management: a job record as the agent and its clients pass it.
#nullable enable

using System;
using System.Text;

namespace lw.system.job_management
{
    public enum JobStatus
    {
        Created,
        InProcess,
        Completed,
        Error,
        Cancelled
    }

    public class Job
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public JobStatus JobStatus { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public string? Message { get; set; }
        public int ExitCode { get; set; }
        public object? InputData { get; set; }
        public object? OutputData { get; set; }
        public Job? InnerJob { get; set; }

        /// <summary>
        /// One line for this job and one, indented further, for each inner job; appended to
        /// builder when one is given.
        /// </summary>
        public string Report(int indent, string prefix, StringBuilder? builder = null)
        {
            var report = builder ?? new StringBuilder();
            report.AppendLine($"{new string(' ', indent * 3)}{prefix}{Id} '{Name}' {JobStatus} start:{Start} end:{End} exit code:{ExitCode} {Message}");
            InnerJob?.Report(indent + 1, prefix, report);
            return report.ToString();
        }
    }
}
