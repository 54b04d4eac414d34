/*
 * The model for one push notification: its channel, creation date, message, the ids, names and
 * types of related models, read and action flags, role, and an optional announcement. Icon is not
 * stored but worked out from Channel and Read each time it is read. MarkReadLabel starts from a
 * localized resource string and stays that way until it is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CaptivatePrime.Resources;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using ReactiveUI;
using Splat;

namespace CaptivatePrime.Model
{
    public class PushNotificationData : PrimeJsonApiResponseBase
    {
        private string _channel;
        private string _dateCreated;
        private string _message;
        private List<string> _modelIds;
        private List<string> _modelNames;
        private List<string> _modelTypes;
        private bool _read;
        private string _role;

        private bool _actionTaken;

        private Announcement _announcement;

        private string _icon;

        /// <summary>
        /// The default is read from the string resources once per instance, when the field
        /// initializer runs at construction.
        /// </summary>
        private string _markReadLabel = Strings.SwipeLeftForNext;

        [DataMember]
        public string Channel
        {
            get => _channel;
            set => this.RaiseAndSetIfChanged(ref _channel, value);
        }
        [DataMember]
        public string DateCreated
        {
            get => _dateCreated;
            set => this.RaiseAndSetIfChanged(ref _dateCreated, value);
        }
        [DataMember]
        public string Message
        {
            get => _message;
            set => this.RaiseAndSetIfChanged(ref _message, value);
        }
        /// <summary>
        /// The list setters compare by reference: adding items to the same list raises no change,
        /// and only assigning a different list does.
        /// </summary>
        [DataMember]
        public List<string> ModelIds
        {
            get => _modelIds;
            set => this.RaiseAndSetIfChanged(ref _modelIds, value);
        }
        [DataMember]
        public List<string> ModelNames
        {
            get => _modelNames;
            set => this.RaiseAndSetIfChanged(ref _modelNames, value);
        }
        [DataMember]
        public List<string> ModelTypes
        {
            get => _modelTypes;
            set => this.RaiseAndSetIfChanged(ref _modelTypes, value);
        }
        [DataMember]
        public bool Read
        {
            get => _read;
            set => this.RaiseAndSetIfChanged(ref _read, value);
        }
        [DataMember]
        public string role
        {
            get => _role;
            set => this.RaiseAndSetIfChanged(ref _role, value);
        }
        [DataMember]
        public bool ActionTaken
        {
            get => _actionTaken;
            set => this.RaiseAndSetIfChanged(ref _actionTaken, value);
        }

        [DataMember]
        public Announcement Announcement
        {
            get => _announcement;
            set => this.RaiseAndSetIfChanged(ref _announcement, value);
        }

        /// <summary>
        /// Icon has no setter, so a serializer can write it out but cannot read it back into the
        /// object.
        /// </summary>
        [DataMember]
        public string Icon
        {
            get
            {
                // The announcement channel takes precedence over read state. The match is exact
                // and case-sensitive, and a null Channel throws NullReferenceException.
                if (Channel.Equals("announcement::received"))
                {
                    return "announcement.png";
                }
                else if (Read)
                {
                    return "read.png";
                }
                else
                {
                    return "unread.png";
                }
            }
        }

        [DataMember]
        public string MarkReadLabel
        {
            get => _markReadLabel;
            set => this.RaiseAndSetIfChanged(ref _markReadLabel, value);
        }
    }
}
