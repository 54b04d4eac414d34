/*
 * Models the nested result of a job request. JobAPIResponse holds Attributes, which holds the job
 * type and a Status; the Status holds a Code and data, which leads to a JobData carrying an S3Url.
 * Every level notifies changes through RaiseAndSetIfChanged.
 */
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class JobAPIResponse : PrimeJsonApiResponseBase
    {
        private JobAtrributes _attributes;

        [DataMember]
        public JobAtrributes Attributes
        {
            get => _attributes;
            set => this.RaiseAndSetIfChanged(ref _attributes, value);
        }
    }

    public class JobAtrributes : PrimeJsonApiResponseBase
    {
        private string _jobType;

        [DataMember]
        public string JobType
        {
            get => _jobType;
            // Trim runs before the comparison, so " done " is stored as "done". A null value
            // throws NullReferenceException instead of being stored.
            set => this.RaiseAndSetIfChanged(ref _jobType, value.Trim());
        }

        private JobStatus _status;

        [DataMember]
        public JobStatus Status
        {
            get => _status;
            set => this.RaiseAndSetIfChanged(ref _status, value);
        }
    }

    public class JobStatus : PrimeJsonApiResponseBase
    {
        private string _code;

        [DataMember]
        public string Code
        {
            get => _code;
            // Code is trimmed the same way as JobType: surrounding whitespace is dropped and a
            // null value throws.
            set => this.RaiseAndSetIfChanged(ref _code, value.Trim());
        }

        private JobData _data;

        [DataMember]
        public JobData data
        {
            get => _data;
            set => this.RaiseAndSetIfChanged(ref _data, value);
        }
    }

    public class JobData : PrimeJsonApiResponseBase
    {
        private string _s3Url;

        [DataMember]
        public string S3Url
        {
            get => _s3Url;
            set => this.RaiseAndSetIfChanged(ref _s3Url, value.Trim());
        }
    }
}
