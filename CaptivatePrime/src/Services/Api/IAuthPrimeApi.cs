/*
 * Declares a Refit client for the learning platform's REST endpoints. Refit generates the
 * implementation: it builds each request from the verb and route attribute, fills each {name}
 * placeholder from the parameter of that name, and sends the authorization argument as the
 * Authorization header. Every method except GetNewVideoInfoFromId returns the raw
 * HttpResponseMessage, so status checks and JSON parsing stay with the caller. Methods that take a
 * CancellationToken let the caller abort the send. A few routes take a whole path or query
 * fragment from the caller, so pagination and pass-through code can reuse the same client and
 * header handling.
 */
using Refit;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;

namespace CaptivatePrime.Services.Api
{
    /// <summary>
    /// The interface holds no state, and each member maps to exactly one HTTP call. Every member
    /// here takes the Authorization value as an argument, so callers must supply the header on each
    /// call. It also carries whatever members IPrimeJsonApiBase declares.
    /// </summary>
    public interface IAuthPrimeApi : IPrimeJsonApiBase
    {
        /// <summary>
        /// Returns job aids the user has enrolled in, started or completed. The response includes
        /// the enrollment's instance resources, so the aid can be opened without a second request.
        /// The param value is placed directly after the include list at the end of the query.
        /// </summary>
        [Get("/primeapi/v2/learningObjects?filter.loTypes=jobAid&filter.learnerState=enrolled,completed,started&include=enrollment.loInstance.loResources.resources{param}")]
        Task<HttpResponseMessage> GetUserJobAids(string param, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Only clientDateTime is named in the route. Refit sends any parameter that is not in the
        /// template as a query parameter, so id goes out as an extra id pair in the query string.
        /// </summary>
        [Get("/primeapi/v2/stats?clientDateTime={clientDateTime}")]
        Task<HttpResponseMessage> GetPendingLOCount(string id, [Header("Authorization")] string authorization, string clientDateTime);

        /// <summary>
        /// Loads a single user record by id, with no related resources included.
        /// </summary>
        [Get("/primeapi/v2/users/{userid}")]
        Task<HttpResponseMessage> GetUserInfo(string userid, [Header("Authorization")] string authorization);

        /// <summary>
        /// The whole query after the question mark comes from param, so the caller chooses every
        /// filter, include and page setting. GetUserLearningInfo sends the identical request.
        /// </summary>
        [Get("/primeapi/v2/learningObjects?{param}")]
        Task<HttpResponseMessage> GetCatalog(string param, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Returns recommendations limited to courses, learning programs and certifications, with
        /// each learning object included. The param value is appended after the fixed filters.
        /// </summary>
        [Get("/primeapi/v2/recommendations?include=learningObject&filter.loTypes=course,learningProgram,certification&filter.ignoreEnhancedLP=false{param}")]
        Task<HttpResponseMessage> GetRecommendation(string param, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Serves home-screen recommendations. The param value becomes filter.recType, and
        /// page[limit]=10 asks for at most ten items. Unlike GetRecommendation, job aids are
        /// allowed here. The instances and skill includes give each item its data in one round
        /// trip.
        /// </summary>
        [Get("/primeapi/v2/recommendations?filter.loTypes=course,learningProgram,certification,jobAid&include=learningObject.instances,learningObject.skills.skillLevel.skill&useCache=true&filter.recType={param}&page[limit]=10&omitDeprecated=true&showLoContentSource=true&filter.ignoreEnhancedLP=false")]
        Task<HttpResponseMessage> GetHomeRecommendations(string param, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Lists the catalogs visible to the user. The query string is empty.
        /// </summary>
        [Get("/primeapi/v2/catalogs?")]
        Task<HttpResponseMessage> GetCatalogFilters([Header("Authorization")] string authorization);

        /// <summary>
        /// Sends the same request as GetCatalog. The caller's param supplies the entire query.
        /// </summary>
        [Get("/primeapi/v2/learningObjects?{param}")]
        Task<HttpResponseMessage> GetUserLearningInfo(string param, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Loads learning objects with their enrollment and skills included. The caller's param
        /// follows the fixed include and adds filters or paging.
        /// </summary>
        [Get("/primeapi/v2/learningObjects?include=enrollment,skills.skillLevel.skill&{param}")]
        Task<HttpResponseMessage> GetCompleteLOs(string param, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Loads the listed learning objects without any include, which gives the lightest reply
        /// for a set of ids.
        /// </summary>
        [Get("/primeapi/v2/learningObjects?ids={ids}")]
        Task<HttpResponseMessage> GetMinimalLOsWithIds(string ids, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Loads the same id list as GetMinimalLOsWithIds, but adds instance resources, enrollment
        /// and skills so each object can be shown or opened directly.
        /// </summary>
        [Get("/primeapi/v2/learningObjects?ids={ids}&include=instances.loResources.resources,enrollment,skills.skillLevel.skill")]
        Task<HttpResponseMessage> GetCompleteLOsWithIds(string ids, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Loads one skill level together with its parent skill.
        /// </summary>
        [Get("/primeapi/v2/skillLevels/{skillLevelId}?include=skill")]
        Task<HttpResponseMessage> GetSkillLevel(string skillLevelId, [Header("Authorization")] string authorization);

        /// <summary>
        /// These three calls hit the same data endpoint and differ only in the query flag.
        /// GetUserSkillList asks for skill names from enrolled content, GetAllSkillList for all
        /// skill names, and GetAllTagList for tag names.
        /// </summary>
        [Get("/primeapi/v2/data?filter.enrolled.skillName=true")]
        Task<HttpResponseMessage> GetUserSkillList([Header("Authorization")] string authorization);
        [Get("/primeapi/v2/data?filter.skillName=true")]
        Task<HttpResponseMessage> GetAllSkillList([Header("Authorization")] string authorization);
        [Get("/primeapi/v2/data?filter.tagName=true")]
        Task<HttpResponseMessage> GetAllTagList([Header("Authorization")] string authorization);

        /// <summary>
        /// Loads a container learning object in one request: its sub-objects with their instances,
        /// resources, enrollments and skills, its own enrollment, and its supplementary objects.
        /// Enhanced learning programs are not ignored.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{loid}?include=skills.skillLevel.skill,instances.loResources.resources,subLOs.instances.loResources.resources,subLOs.enrollment,subLOs.skills.skillLevel.skill,enrollment,supplementaryLOs&filter.ignoreEnhancedLP=false")]
        Task<HttpResponseMessage> GetSubLearningObject(string loid, [Header("Authorization")] string authorization);

        /// <summary>
        /// Loads a learning object with instance resources and enrollment. GetMinimalLearningObject
        /// sends the identical request.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{loid}?include=instances.loResources.resources,enrollment")]
        Task<HttpResponseMessage> GetLearningObject(string loid, [Header("Authorization")] string authorization);

        /// <summary>
        /// Patches one resource of a learning object. The dictionary body is serialized by Refit's
        /// default body serializer and sent with the JSON:API content type.
        /// </summary>
        [Patch("/primeapi/v2/learningObjects/{loId}/loResources/{loResourceId}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PatchLearningObjectResource(string loId, string loResourceId, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        /// <summary>
        /// Patches the enrollment addressed by the loId argument. The route uses that value as the
        /// enrollment id.
        /// </summary>
        [Patch("/primeapi/v2/enrollments/{loId}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PatchExternalCertificate(string loId, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);



        /// <summary>
        /// The route and include list match GetLearningObject exactly, so the two calls return the
        /// same data.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{loid}?include=instances.loResources.resources,enrollment")]
        Task<HttpResponseMessage> GetMinimalLearningObject(string loid, [Header("Authorization")] string authorization);

        /// <summary>
        /// Includes instances and enrollment but not resources, which is enough to choose an
        /// instance before enrolling.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{loid}?include=instances,enrollment")]
        Task<HttpResponseMessage> GetJobAidForEnrollment(string loid, [Header("Authorization")] string authorization);


        /// <summary>
        /// These four player loads differ only in two additions. The room include adds room details
        /// on resources, and showLoContentSource=true asks for the content source. For example,
        /// GetLearningObjectForPlayerWithRoomAndShowContent sets both.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{loid}?include=enrollment.loResourceGrades,enrollment.loInstance.loResources.resources")]
        Task<HttpResponseMessage> GetLearningObjectForPlayer(string loid, [Header("Authorization")] string authorization);
        [Get("/primeapi/v2/learningObjects/{loid}?include=enrollment.loResourceGrades,enrollment.loInstance.loResources.resources.room")]
        Task<HttpResponseMessage> GetLearningObjectForPlayerWithRoom(string loid, [Header("Authorization")] string authorization);
        [Get("/primeapi/v2/learningObjects/{loid}?include=enrollment.loResourceGrades,enrollment.loInstance.loResources.resources&showLoContentSource=true")]
        Task<HttpResponseMessage> GetLearningObjectForPlayerWithShowContent(string loid, [Header("Authorization")] string authorization);
        [Get("/primeapi/v2/learningObjects/{loid}?include=enrollment.loResourceGrades,enrollment.loInstance.loResources.resources.room&showLoContentSource=true")]
        Task<HttpResponseMessage> GetLearningObjectForPlayerWithRoomAndShowContent(string loid, [Header("Authorization")] string authorization);

        /// <summary>
        /// Walks from the enrollment's instance to its sub-object instances and their enrollments,
        /// which suits a program whose modules are separate learning objects.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{loid}?include=enrollment.loInstance.subLoInstances.learningObject.enrollment")]
        Task<HttpResponseMessage> GetLearningObjectForPlayerNew(string loid, [Header("Authorization")] string authorization);

        /// <summary>
        /// Loads a sub-object with its prerequisites and their enrollments, skills, resources,
        /// supplementary items and per-resource grades. The grades come with their resources, so
        /// the module list and its completion state arrive together.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{subloid}?&include=prerequisiteLOs.enrollment,prerequisiteLOs.instances.loResources,skills.skillLevel.skill,instances.loResources.resources,supplementaryResources,supplementaryLOs.instances.loResources.resources,enrollment.loResourceGrades.loResource&showLoContentSource=true")]
        Task<HttpResponseMessage> GetModules(string subloid, [Header("Authorization")] string authorization);
            

        /// <summary>
        /// Loads a learning object with no include, so only its own attributes come back.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{loid}")]
        Task<HttpResponseMessage> GetBasicLO(string loid, [Header("Authorization")] string authorization);

        /// <summary>
        /// Loads a sub-object with its instance resources only.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{subloid}?&include=instances.loResources.resources")]
        Task<HttpResponseMessage> GetLOInstances(string subloid, [Header("Authorization")] string authorization);

        /// <summary>
        /// Runs an autocomplete learning search in the given language, including each result's
        /// enrollment. The param value sits between the fixed flags and the include, so its text
        /// lands in the middle of the query.
        /// </summary>
        [Get("/primeapi/v2/search?query={query}&language={lang}&autoCompleteMode=true{param}&include=model.enrollment")]
        Task<HttpResponseMessage> GetSearchResults(string query, string param, string lang, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Runs a social autocomplete search over posts, asking for up to ten results sorted by
        /// relevance, with author and parent included.
        /// </summary>
        [Get("/primeapi/v2/social/search?query={query}&include=model.createdBy,model.parent&page[limit]=10&autoCompleteMode=true&filter.socialTypes=post&sort=relevance")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetSearchResultsForSocial(string query, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Runs a full social search in a given language, with each result's skills included.
        /// </summary>
        [Get("/primeapi/v2/social/search?query={query}&language={lang}&include=model.skills")]
        Task<HttpResponseMessage> GetSocialSearchResults(string query, string lang, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Returns all of the user's badges, newest first, with each badge and its skill.
        /// </summary>
        [Get("/primeapi/v2/users/{userid}/userBadges?include=badge,model.skill&sort=-dateAchieved")]
        Task<HttpResponseMessage> GetUserBadges(string userid, [Header("Authorization")] string authorization);

        /// <summary>
        /// Uses page[limit]=1 with sort=-dateAchieved, so the reply holds at most the single most
        /// recently achieved badge.
        /// </summary>
        [Get("/primeapi/v2/users/{userid}/userBadges?include=badge,model&page[limit]=1&sort=-dateAchieved")]
        Task<HttpResponseMessage> GetRecentUserBadge(string userid, [Header("Authorization")] string authorization);

        /// <summary>
        /// Works the same way as GetRecentUserBadge but for skills: at most one entry, the latest
        /// achieved, with its skill level and skill.
        /// </summary>
        [Get("/primeapi/v2/users/{userid}/userSkills?include=skillLevel.skill&page[limit]=1&sort=-dateAchieved")]
        Task<HttpResponseMessage> GetRecentUserSkill(string userid, [Header("Authorization")] string authorization);

        /// <summary>
        /// The skill levels the user has achieved, newest first, each with its skill.
        /// </summary>
        [Get("/primeapi/v2/users/{userid}/userSkills?include=skillLevel.skill&sort=-dateAchieved")]
        Task<HttpResponseMessage> GetUserSkills(string userid, [Header("Authorization")] string authorization);

        /// <summary>
        /// Loads account settings filtered to the mobile home page display type.
        /// </summary>
        [Get("/primeapi/v2/account?filter.displayType=MOBILE_HOME_PG")]
        Task<HttpResponseMessage> GetAccountInfo([Header("Authorization")] string authorization);

        /// <summary>
        /// Lists the user's notes on a learning object, with the resource each note belongs to.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{loid}/note?include=loResource")]
        Task<HttpResponseMessage> GetNotes(string loid, [Header("Authorization")] string authorization);

        /// <summary>
        /// The url value fills the entire path and query after the leading slash and is resolved
        /// against the client's base address. This lets one method fetch any page link the server
        /// returns.
        /// </summary>
        [Get("/{url}")]
        Task<HttpResponseMessage> GetPaginatedData(string url, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// The include list is attached directly after url, so url must already contain a query
        /// string. Otherwise the ampersand would fall inside the path.
        /// </summary>
        [Get("/{url}&include=enrollment.loInstance,skills,skills.skillLevel.skill,instances.loResources.resources")]
        Task<HttpResponseMessage> GetNextCompleteLO(string url, [Header("Authorization")] string authorization, CancellationToken ct);
        /// <summary>
        /// Enrolls the user in one instance of a learning object and asks for that instance's
        /// resources in the reply. The ids travel in the query, and bodyParams forms the JSON body.
        /// </summary>
        [Post("/primeapi/v2/enrollments?include=loInstance.loResources.resources&loId={id}&loInstanceId={inst}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PostEnroll(string id, string inst, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        /// <summary>
        /// Performs the same enrollment as PostEnroll but without the include, so the reply carries
        /// only the enrollment.
        /// </summary>
        [Post("/primeapi/v2/enrollments?loId={id}&loInstanceId={inst}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PostEnrollWithoutResources(string id, string inst, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        /// <summary>
        /// Resets the user's progress on one resource of a learning object. There is no body, and
        /// all ids travel in the route and query.
        /// </summary>
        [Post("/primeapi/v2/users/{userid}/moduleReset?loId={loId}&loResourceId={loResourceId}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PostModuleReset(string userid,string loId,string loResourceId,[Header("Authorization")] string authorization);

        /// <summary>
        /// Removes the enrollment with the given id.
        /// </summary>
        [Delete("/primeapi/v2/enrollments/{enrollId}")]
        Task<HttpResponseMessage> DeleteEnroll(string enrollId, [Header("Authorization")] string authorization);

        /// <summary>
        /// Patches the user record with the caller's JSON:API body.
        /// </summary>
        [Patch("/primeapi/v2/users/{UserId}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PatchUser(string UserId,[Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")]string authorization);

        /// <summary>
        /// Posts a QR scan for a course module. The body is a plain string sent as-is, and unlike
        /// the dictionary posts, no JSON:API content type header is set here.
        /// </summary>
        [Post("/qrCodeAction/bl/v1/account/{accountId}/course/{courseId}/courseInstance/{courseInstanceId}/moduleId/{moduleId}/scan")]
        Task<HttpResponseMessage> PostQRData(string accountId, string courseId, string courseInstanceId, string moduleId, [Body]string bodyParams, [Header("Authorization")]string authorization);

        /// <summary>
        /// Creates a post on a board from the caller's dictionary. The patch, report and delete
        /// calls below follow the same pattern for posts, comments and replies.
        /// </summary>
        [Post("/primeapi/v2/boards/{boardId}/posts")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PostOnBoard(string boardId, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        [Patch("/primeapi/v2/posts/{postId}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PatchPost(string postId, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        /// <summary>
        /// Reports a post. The caller supplies the body that goes with the report.
        /// </summary>
        [Post("/primeapi/v2/posts/{postId}/reportAbuse")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> ReportPost(string postId, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        [Delete("/primeapi/v2/posts/{postId}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> DeletePost(string postId, [Header("Authorization")] string authorization);

        [Patch("/primeapi/v2/comments/{commentId}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PatchComment(string commentId, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        [Post("/primeapi/v2/comments/{commentId}/reportAbuse")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> ReportComment(string commentId, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        [Delete("/primeapi/v2/comments/{commentId}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> DeleteComment(string commentId, [Header("Authorization")] string authorization);

        /// <summary>
        /// Uses the same route and verb as PatchComment. Only the body the caller builds tells the
        /// two apart.
        /// </summary>
        [Patch("/primeapi/v2/comments/{commentId}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> MarkRightAnswer(string commentId, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        [Patch("/primeapi/v2/replies/{replyId}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PatchReply(string replyId, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        [Post("/primeapi/v2/replies/{replyId}/reportAbuse")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> ReportReply(string replyId, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        [Delete("/primeapi/v2/replies/{replyId}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> DeleteReply(string replyId, [Header("Authorization")] string authorization);

        /// <summary>
        /// Fetches the information needed before uploading a file.
        /// </summary>
        [Get("/primeapi/v2/uploadInfo")]
        Task<HttpResponseMessage> GetUploadInfo([Header("Authorization")] string authorization);

        /// <summary>
        /// Neither to_sign nor datetime appears in the route, so Refit sends both as query
        /// parameters on this GET.
        /// </summary>
        [Get("/primeapi/v2/uploadSigner")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> SignUpload(string to_sign, string datetime, [Header("Authorization")] string authorization);


        /// <summary>
        /// Posts a raw string body to a caller-supplied path. As with GetPaginatedData, url
        /// provides everything after the leading slash.
        /// </summary>
        [Post("/{url}")]
        Task<HttpResponseMessage> PostLOQRData(string url, [Body]string bodyParams, [Header("Authorization")]string authorization);
        /// <summary>
        /// Loads the current user. GetUserWithAccountDetails adds the account in the same reply.
        /// </summary>
        [Get("/primeapi/v2/user")]
        Task<HttpResponseMessage> GetUserDetails([Header("Authorization")] string authorization);

        [Get("/primeapi/v2/user?include=account")]
        Task<HttpResponseMessage> GetUserWithAccountDetails([Header("Authorization")] string authorization);

        /// <summary>
        /// Loads one learning object with its instances, skills, and the instance the user is
        /// enrolled in.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{loId}?include=instances,enrollment.loInstance,skills.skillLevel.skill")]
        Task<HttpResponseMessage> GetUserLearningInfoDetail(string loId, [Header("Authorization")] string authorization);

        /// <summary>
        /// Uses the same include list as GetLearningObjectForPlayer: per-resource grades plus the
        /// enrolled instance's resources.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{loId}?include=enrollment.loResourceGrades,enrollment.loInstance.loResources.resources")]
        Task<HttpResponseMessage> GetLODetails(string loId, [Header("Authorization")] string authorization);

        /// <summary>
        /// Reads the notes on one module resource within a learning object.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{lo}/resources/{module}/note")]
        Task<HttpResponseMessage> GetLONotesDetails(string lo, string module, [Header("Authorization")] string authorization);

        /// <summary>
        /// Reads saved player state for a single resource. GetPlayerLOStateDetails reads the
        /// learning-object-level state for that resource.
        /// </summary>
        [Get("/primeapi/v2/users/{user}/playerState?loId={lo}&loResourceId={loResource}")]
        Task<HttpResponseMessage> GetPlayerStateDetails(string user, string lo, string loResource, [Header("Authorization")] string authorization);

        [Get("/primeapi/v2/users/{user}/playerLOState?loId={lo}&loResourceId={loResource}")]
        Task<HttpResponseMessage> GetPlayerLOStateDetails(string user, string lo, string loResource, [Header("Authorization")] string authorization);


        /// <summary>
        /// Omits loResourceId, so the request names only the learning object.
        /// </summary>
        [Get("/primeapi/v2/users/{user}/playerLOState?loId={lo}")]
        Task<HttpResponseMessage> GetPlayerLOState(string user, string lo, [Header("Authorization")] string authorization);

        /// <summary>
        /// Despite its name, this is a POST. It sends bodyParams as the statement for one resource
        /// of the user's learning object.
        /// </summary>
        [Post("/primeapi/v2/users/{userId}/playerStatement?loId={loId}&loResourceId={loResourceId}")]
        Task<HttpResponseMessage> GetPlayerStatementDetails(string userId, string loId, string loResourceId, [Body]Dictionary<string, object> bodyParams,
                                                                [Header("Authorization")] string authorization);

        /// <summary>
        /// Registers a push notification target from a string dictionary body.
        /// DeletePushNotification sends the same kind of body with DELETE to the same route.
        /// </summary>
        [Post("/primeapi/v2/appNotifications")]
        Task<HttpResponseMessage> AddPushNotification([Body]Dictionary<string, string> bodyParams, [Header("Authorization")] string authorization);

        [Delete("/primeapi/v2/appNotifications")]
        Task<HttpResponseMessage> DeletePushNotification([Body]Dictionary<string, string> bodyParams, [Header("Authorization")] string authorization);

        /// <summary>
        /// Loads the enrolled instance's L1 feedback information for a learning object.
        /// </summary>
        [Get("/primeapi/v2/learningObjects/{lo}?include=enrollment.loInstance.l1FeedbackInfo")]
        Task<HttpResponseMessage> GetL1Feedback(string lo, [Header("Authorization")] string authorization);

        /// <summary>
        /// Submits L1 feedback for an enrollment. Note that the route takes the enrollment id, not
        /// the learning object id.
        /// </summary>
        [Post("/primeapi/v2/enrollments/{enrollment}/l1Feedback")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> SubmitL1Feedback(string enrollment, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")]string authorization);


        /// <summary>
        /// Asks for up to ten notifications for the user in the given locale. The channels value is
        /// sent as userSelectedChannels to narrow the delivery channels.
        /// </summary>
        [Get("/primeapi/v2/users/{userName}/userNotifications?page[limit]=10&language={locale}&userSelectedChannels={channels}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetNotifications(string userName,string channels,string locale, [Header("Authorization")] string authorization);

        /// <summary>
        /// Patches one of the user's notifications.
        /// </summary>
        [Patch("/primeapi/v2/users/{user}/userNotifications/{id}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PatchNotifications(string user,string id, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        /// <summary>
        /// Asks only for announcements that are still unread.
        /// </summary>
        [Get("/primeapi/v2/users/{userId}/userNotifications?announcementsOnly=true&read=false")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetAnnouncements(string userId,[Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Forwards a request made by the content player. The caller gives the path and a raw
        /// string body, and PatchCallFromPlayer and DeleteCallFromPlayer do the same for their
        /// verbs.
        /// </summary>
        [Post("/{url}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PostCallFromPlayer(string url, [Body]string bodyParams, [Header("Authorization")] string authorization);

        [Patch("/{url}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PatchCallFromPlayer(string url, [Body]string bodyParams, [Header("Authorization")] string authorization);

        [Delete("/{url}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> DeleteCallFromPlayer(string url, [Header("Authorization")] string authorization);

        /// <summary>
        /// Pings the platform to check reachability and status.
        /// </summary>
        [Get("/primeapi/v2/ping")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetSystemStatus([Header("Authorization")] string authorization);

        /// <summary>
        /// Lists a board's active posts, newest update first, with authors. The board itself must
        /// also be active.
        /// </summary>
        [Get("/primeapi/v2/boards/{id}/posts?include=createdBy&filter.state=ACTIVE&filter.board.state=ACTIVE&sort=-dateUpdated")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetBoardPosts(string id, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Loads a board with its skills.
        /// </summary>
        [Get("/primeapi/v2/boards/{id}?include=skills")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetBoard(string id, [Header("Authorization")] string authorization, CancellationToken ct);

        [Get("/primeapi/v2/posts/{id}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetPost(string id, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Loads a single comment by id.
        /// </summary>
        [Get("/primeapi/v2/comments/{id}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetComment(string id, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Lists active posts from boards in the myBoards category. GetAllPosts sends the same
        /// query with allBoards.
        /// </summary>
        [Get("/primeapi/v2/posts?include=createdBy,parent&filter.state=ACTIVE&filter.board.state=ACTIVE&filter.board.category=myBoards&sort=-dateUpdated")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetMyPosts([Header("Authorization")] string authorization);

        [Get("/primeapi/v2/posts?include=createdBy,parent&filter.state=ACTIVE&filter.board.state=ACTIVE&filter.board.category=allBoards&sort=-dateUpdated")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetAllPosts([Header("Authorization")] string authorization);

        /// <summary>
        /// Lists a post's active comments with authors. GetCommentReplies does the same for a
        /// comment's replies.
        /// </summary>
        [Get("/primeapi/v2/posts/{id}/comments?include=createdBy&filter.state=ACTIVE")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetPostComments(string id, [Header("Authorization")] string authorization, CancellationToken ct);

        [Get("/primeapi/v2/comments/{id}/replies?include=createdBy&filter.state=ACTIVE")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetCommentReplies(string id, [Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Adds a comment to a post. PostReply adds a reply to a comment.
        /// </summary>
        [Post("/primeapi/v2/posts/{id}/comments")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PostComment(string id, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        [Post("/primeapi/v2/comments/{id}/replies")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> PostReply(string id, [Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        /// <summary>
        /// Casts a vote, with type going out as the action query value. Each POST vote method here
        /// has a DELETE counterpart on the identical route and action.
        /// </summary>
        [Post("/primeapi/v2/posts/{id}/vote?action={type}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> UpdatePostVote(string id, string type, [Header("Authorization")] string authorization);

        [Post("/primeapi/v2/comments/{id}/vote?action={type}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> UpdateCommentVote(string id, string type, [Header("Authorization")] string authorization);

        [Post("/primeapi/v2/replies/{id}/vote?action={type}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> UpdateReplyVote(string id, string type, [Header("Authorization")] string authorization);

        /// <summary>
        /// Uses the same route and action as UpdatePostVote but sends DELETE instead of POST.
        /// </summary>
        [Delete("/primeapi/v2/posts/{id}/vote?action={type}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> DeletePostVote(string id, string type, [Header("Authorization")] string authorization);

        [Delete("/primeapi/v2/comments/{id}/vote?action={type}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> DeleteCommentVote(string id, string type, [Header("Authorization")] string authorization);

        [Delete("/primeapi/v2/replies/{id}/vote?action={type}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> DeleteReplyVote(string id, string type, [Header("Authorization")] string authorization);

        /// <summary>
        /// Votes for one option of a poll post. There is no body, and the option id travels in the
        /// query.
        /// </summary>
        [Post("/primeapi/v2/posts/{id}/pollvote?optionId={option}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> SubmitPollVote(string id, string option, [Header("Authorization")] string authorization);

        /// <summary>
        /// Asks the oEmbed endpoint for embed data about an external URL.
        /// </summary>
        [Get("/api/iframely/oembed?url={url}")]
        Task<HttpResponseMessage> GetIframelyData(string url, [Header("Authorization")] string authorization);

        /// <summary>
        /// Loads the additional account settings.
        /// </summary>
        [Get("/primeapi/v2/additionalAccountSettings")]
        Task<HttpResponseMessage> GetBrightCoveMetaData([Header("Authorization")] string authorization);

        /// <summary>
        /// Requests an external session URL for one resource of a learning object, addressed by the
        /// object, its resource and the inner resource id.
        /// </summary>
        [Get("/primeapi/v2//externalSessionUrl?loId={loId}&loResourceId={loResId}&resourceId={resId}")]
        Task<HttpResponseMessage> GetLinkedInInfo(string loId, string loResId, string resId,[Header("Authorization")] string authorization);

        /// <summary>
        /// Submits a job described by the body. getJobDetails then reads one job by its id.
        /// </summary>
        [Post("/primeapi/v2/jobs")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> postJob([Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        [Get("/primeapi/v2/jobs/{job}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> getJobDetails(string job, [Header("Authorization")] string authorization);

        /// <summary>
        /// Sends in-app feedback as a JSON:API body.
        /// </summary>
        [Post("/primeapi/v2/mobileApp/feedback")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> postMobileAppFeedback([Body(BodySerializationMethod.Default)]Dictionary<string, object> bodyParams, [Header("Authorization")] string authorization);

        /// <summary>
        /// Returns the first page of catalogs, ten at most, sorted by name.
        /// </summary>
        [Get("/primeapi/v2/catalogs?page[offset]=0&page[limit]=10&omitDeprecated=true&sort=name")]
        Task<HttpResponseMessage> GetCatalogList([Header("Authorization")] string authorization);

        /// <summary>
        /// Returns the first ten announcements, latest live date first.
        /// </summary>
        [Get("/primeapi/v2/announcements?page[offset]=0&page[limit]=10&omitDeprecated=true&sort=-liveDate")]
        Task<HttpResponseMessage> GetMastheadAnnouncement([Header("Authorization")] string authorization, CancellationToken ct);

        /// <summary>
        /// Fetches four active posts from all boards for the home screen. Posts by the user passed
        /// as user are left out.
        /// </summary>
        [Get("/primeapi/v2/posts?include=createdBy&filter.board.category=allBoards&filter.state=ACTIVE&omitDeprecated=true&page[limit]=4&excludePostBy={user}")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetHomeSocialPosts(string user, [Header("Authorization")] string authorization);

        /// <summary>
        /// Returns the first ten users for the gamification leaderboard.
        /// </summary>
        [Get("/primeapi/v2/users?page[offset]=0&page[limit]=10&filter=gamificationAll")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetLeaderboard([Header("Authorization")] string authorization);

        /// <summary>
        /// Loads the user's calendar entries with their course, container object, enrollment and
        /// instances.
        /// </summary>
        [Get("/primeapi/v2/users/{userId}/calendar?include=course,containerLO,course.enrollment,course.instances&omitDeprecated=true")]
        [Headers("Content-Type: application/vnd.api+json")]
        Task<HttpResponseMessage> GetCalendarEvents(string userId, [Header("Authorization")] string authorization);

        /// <summary>
        /// Uses the same route as GetNewVideoFromId, but Refit deserializes the reply into
        /// Model.BCVideoModel. Unlike the raw methods, Refit raises an ApiException here when the
        /// status is not a success.
        /// </summary>
        [Get("/primeapi/v2/bcproxy/{context}/video/{videoid}/metadata?asset_type={assettype}&asset_id={resid}")]
        Task<Model.BCVideoModel> GetNewVideoInfoFromId(string context,string videoid, string assettype,string resid,[Header("Authorization")] string authorization);

        /// <summary>
        /// Sends the identical request but returns the raw response, so the caller checks the
        /// status and parses the body itself.
        /// </summary>
        [Get("/primeapi/v2/bcproxy/{context}/video/{videoid}/metadata?asset_type={assettype}&asset_id={resid}")]
        Task<HttpResponseMessage> GetNewVideoFromId(string context, string videoid, string assettype, string resid, [Header("Authorization")] string authorization);
    }
}
