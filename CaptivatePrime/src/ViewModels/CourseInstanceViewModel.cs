/*
 * Loads the instances of one learning object by id through the authenticated API, converts the
 * response into a learning object, filters its instances for display and navigates to a detail
 * page when an instance is selected. The fetch command runs once from the constructor. Its result
 * fills the list, the selected object and the loading flag. Failures set ErrorHandling instead of
 * updating the list.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ReactiveUI;
using System.Linq;
using Splat;
using CaptivatePrime.Services.Api;
using System.Collections.Generic;
using CaptivatePrime.Utils;
using CaptivatePrime.Resources;

namespace CaptivatePrime.ViewModels
{
    public class CourseInstanceViewModel : BaseViewModel
    {
        IList<Model.LearningObjectInstance> _listItemSource;
        public IList<Model.LearningObjectInstance> InstanceListItemSource
        {
            get { return _listItemSource; }
            set { this.RaiseAndSetIfChanged(ref _listItemSource, value); }
        }

        Model.LearningObjectInstance _loISelectedItem;
        public Model.LearningObjectInstance LoISelectedItem
        {
            get { return _loISelectedItem; }
            set { this.RaiseAndSetIfChanged(ref _loISelectedItem, value); }
        }

        Model.LearningObject _learningObject;
        public Model.LearningObject LearningObjectInfo
        {
            get { return _learningObject; }
            set { this.RaiseAndSetIfChanged(ref _learningObject, value); }
        }

        public ReactiveCommand<Unit, Model.LearningObject> GetCourseInstances { get; protected set; }

        readonly ObservableAsPropertyHelper<bool> _isLoading;
        public bool IsLoading => _isLoading.Value;

        public CourseInstanceViewModel(string loid)
        {

            // Fires on each non-null selection, but only after both the list and the loaded object
            // exist; position is the item's index in the filtered list.
            this.WhenAnyValue(x => x.LoISelectedItem).Where(x => LoISelectedItem != null).Subscribe(x =>
            {
                if (InstanceListItemSource == null || LearningObjectInfo == null)
                    return;

                var position = this.InstanceListItemSource.IndexOf(x);

                // Courses open the course page; job aids open nothing; every other type opens the
                // overview page, each passing the object id and position.
                if (LearningObjectInfo.LoType == Model.LearningObjectType.course)
                {
                    _navService.PushCachedPageAsync(typeof(CoursePageViewModel), LearningObjectInfo.Id, position);
                    return;
                }

                if (LearningObjectInfo.LoType != Model.LearningObjectType.jobAid && LearningObjectInfo.LoType != Model.LearningObjectType.course)
                {
                    _navService.PushCachedPageAsync(typeof(LearningObjectOverviewViewModel), LearningObjectInfo.Id, position);
                }

            });

            // Asynchronously fetch the data about the LO.
            GetCourseInstances = ReactiveCommand.CreateFromTask(async () =>
            {
                // Services are resolved from the Splat locator each time the command executes.
                var coreService = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                var convertService = Locator.CurrentMutable.GetService<IJsonApiConverter>();

                // The request uses the user-initiated client with the current auth header, and the
                // JSON:API response is converted into a learning object.
                var response = await (coreService.UserInitiated.GetLOInstances(loid, Authorize.Instance.getAuthForHeader()));
                return await convertService.Convert<Model.LearningObject>(response);
            });

            // Failed executions only raise the error flag; the result subscription below receives
            // no value for them.
            GetCourseInstances.ThrownExceptions.Subscribe(ex =>
            {
                ErrorHandling = true;
            });

            // Invoke the course instances initially.
            Observable.Return(Unit.Default)
                .InvokeCommand(GetCourseInstances);

            // lo instances obtained is converted into proper structure to display on the listview
            GetCourseInstances.Subscribe(x =>
            {

                // A missing object or instance list flags an error and leaves the current list
                // unchanged.
                if (x == null || x.LearningObjInstance == null)
                {
                    ErrorHandling = true;
                    return;
                }

                // All is used as a loop: the lambda always returns true, so every instance gets
                // the parent's image and tile color.
                x.LearningObjInstance.All(item =>
                {
                    item.Imageurl = x.ImageUrl;
                    item.TileColor = x.TileColor;

                    if (x.LoType == Model.LearningObjectType.course)
                    {
                        item.InstanceType = Helper.Instance.CourseType(item.LOResources);
                    }

                    else if (x.LoType == Model.LearningObjectType.learningProgram)
                    {
                        // For example, a program with 3 sub-objects gets "3" followed by the
                        // localized courses term.
                        item.InstanceType = x.SubLOs.Count.ToString() + Helper.Instance.GetTerminology(Strings.CoursesText);
                    }

                    return true;
                });

                try
                {
                    // Keeps instances that are Active, or whose first resource has both a start
                    // date and a completion deadline later than DateTime.MinValue. Any exception
                    // here clears the list and flags an error.
                    InstanceListItemSource = x.LearningObjInstance?.CreateDerivedCollection(xx => xx, xx
                            => xx.State.Equals("Active") || (xx.LOResources?.Count > 0 && xx.LOResources[0].Resources?.Count > 0 && xx.LOResources[0].Resources[0].DateStart > DateTime.MinValue
                            && xx.LOResources[0].Resources[0].CompletionDeadline > DateTime.MinValue)).ToArray();
                }
                catch (Exception)
                {
                    InstanceListItemSource = null;
                    ErrorHandling = true;
                }

                // Set last, so the selection handler sees the object only after the list is in
                // place.
                LearningObjectInfo = x;
            });

            //Setting IsLoading as per the status of the GetCourseInstances ReactiveCommand 
            GetCourseInstances.IsExecuting.ToProperty(this, e => e.IsLoading, out _isLoading, initialValue: false);
        }
    }
}
