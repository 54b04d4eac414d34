/*
 * Thin async wrappers over the authenticated Prime API service, one per server request, returning
 * the raw HttpResponseMessage for the caller to check and parse. Each wrapper resolves the service
 * from the Splat locator and adds the current user's authorization header. Where the endpoint
 * takes it, the wrapper also adds the user id. Any exception, including cancellation through a
 * passed token, is caught and returned as null. Callers must therefore handle a null response as
 * well as a non-success status code.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using Splat;
using System.Net;

namespace CaptivatePrime
{
	public static class FetchFunctions
	{
		/// <summary>
		/// Looked up on every access rather than cached, so whichever service is registered at call
		/// time is the one used.
		/// </summary>
		static IPrimeApiService<IAuthPrimeApi> apiService
		{
			get
			{
				return Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
			}

		}

		/// <summary>
		/// Announcements for the current user id; cancelling ct ends in null like any other
		/// failure.
		/// </summary>
		public static async Task<HttpResponseMessage> GetAnnouncements(CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetAnnouncements(Authorize.Instance.getUserID(), Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Posts of one board by its id, with ct so the request can be cancelled.
		/// </summary>
		public static async Task<HttpResponseMessage> GetBoardPosts(string id,CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetBoardPosts(id, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Comments under the post with the given id, which is passed through unchanged.
		/// </summary>
		public static async Task<HttpResponseMessage> GetPostComments(string id, CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetPostComments(id, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Replies under the comment with the given id; like the other social calls it takes a
		/// cancellation token.
		/// </summary>
		public static async Task<HttpResponseMessage> GetCommentReplies(string id, CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetCommentReplies(id, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// The query text is passed to the service without change here.
		/// </summary>
		public static async Task<HttpResponseMessage> GetSearchResultsForSocial(string query, CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetSearchResultsForSocial(query, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Sends only the authorization header, no user id, and offers no cancellation.
		/// </summary>
		public static async Task<HttpResponseMessage> GetMyPosts()
		{
			try
			{
				var response = await apiService.UserInitiated.GetMyPosts(Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// All-posts request with only the authorization header; like GetMyPosts it cannot be
		/// cancelled.
		/// </summary>
		public static async Task<HttpResponseMessage> GetAllPosts()
		{
			try
			{
				var response = await apiService.UserInitiated.GetAllPosts(Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Home-screen social posts, keyed by the current user id.
		/// </summary>
		public static async Task<HttpResponseMessage> GetHomeSocialPosts()
		{
			try
			{
				var response = await apiService.UserInitiated.GetHomeSocialPosts(Authorize.Instance.getUserID(), Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Calendar events for the current user id, with no cancellation token.
		/// </summary>
		public static async Task<HttpResponseMessage> GetCalendarEvents()
		{
			try
			{
				var response = await apiService.UserInitiated.GetCalendarEvents(Authorize.Instance.getUserID(), Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}
		/// <summary>
		/// Leaderboard request that sends only the authorization header.
		/// </summary>
		public static async Task<HttpResponseMessage> GetLeaderboard()
		{
			try
			{
				var response = await apiService.UserInitiated.GetLeaderboard(Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}


		/// <summary>
		/// Unlike GetAnnouncements, this sends no user id.
		/// </summary>
		public static async Task<HttpResponseMessage> GetMastheadAnnouncements(CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetMastheadAnnouncement(Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// A single board by id; GetBoardPosts fetches its posts separately.
		/// </summary>
		public static async Task<HttpResponseMessage> GetBoard(string id, CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetBoard(id, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// A single post by id, the counterpart of GetPostComments for the post itself.
		/// </summary>
		public static async Task<HttpResponseMessage> GetPost(string id, CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetPost(id, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// A single comment by id, the counterpart of GetCommentReplies.
		/// </summary>
		public static async Task<HttpResponseMessage> GetComment(string id, CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetComment(id, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}


		/// <summary>
		/// Passes the link to the service with the authorization header; the url is not checked or
		/// encoded here.
		/// </summary>
		public static async Task<HttpResponseMessage> GetIframelyData(string url)
		{
			try
			{
				var response = await apiService.UserInitiated.GetIframelyData(url, Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Calls the same GetUserLearningInfo endpoint as GetMyLearning; only the param string the
		/// caller builds can differ.
		/// </summary>
		public static async Task<HttpResponseMessage> GetHomeLearning(string param, CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetUserLearningInfo(param, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Home recommendations for a caller-built param string, cancellable through ct.
		/// </summary>
		public static async Task<HttpResponseMessage> GetHomeRecommendations(string param, CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetHomeRecommendations(param, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Sends exactly the request GetHomeLearning sends, so both return the same data for the
		/// same param.
		/// </summary>
		public static async Task<HttpResponseMessage> GetMyLearning(string param, CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetUserLearningInfo(param, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Job aids for the param string given, cancellable through ct.
		/// </summary>
		public static async Task<HttpResponseMessage> GetMyJobAids(string param, CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetUserJobAids(param, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Catalog request with the caller's param string passed through unchanged.
		/// </summary>
		public static async Task<HttpResponseMessage> GetCatalogObjects(string param, CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetCatalog(param, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Recommendations for a caller-built param; GetHomeRecommendations uses a different
		/// endpoint.
		/// </summary>
		public static async Task<HttpResponseMessage> GetRecommendations(string param, CancellationToken ct)
		{
			try
			{
				var response = await apiService.UserInitiated.GetRecommendation(param, Authorize.Instance.getAuthForHeader(false), ct);
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// User record for the current user id.
		/// </summary>
		public static async Task<HttpResponseMessage> GetUserInfo()
		{
			try
			{
				Authorize.Instance.getUserID();
				var response = await apiService.UserInitiated.GetUserInfo(Authorize.Instance.getUserID(), Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Account info, requested with the authorization header only.
		/// </summary>
		public static async Task<HttpResponseMessage> GetAccountInfo()
		{
			try
			{
				var response = await apiService.UserInitiated.GetAccountInfo(Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Modules of the learning object loid.
		/// </summary>
		public static async Task<HttpResponseMessage> GetModules(string loid)
		{
			try
			{
				var response = await apiService.UserInitiated.GetModules(loid, Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Sub learning objects of loid.
		/// </summary>
		public static async Task<HttpResponseMessage> GetSubLo(string loid)
		{
			try
			{
				var response = await apiService.UserInitiated.GetSubLearningObject(loid, Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Learning object by loid; with no token, it ends only by completing or failing.
		/// </summary>
		public static async Task<HttpResponseMessage> GetLearningObject(string loid)
		{
			try
			{
				var response = await apiService.UserInitiated.GetLearningObject(loid, Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Skill list requested with the authorization header and no user id.
		/// </summary>
		public static async Task<HttpResponseMessage> GetUserSkillList()
		{
			try
			{
				var response = await apiService.UserInitiated.GetUserSkillList(Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Full skill list, requested with the authorization header only.
		/// </summary>
		public static async Task<HttpResponseMessage> GetAllSkillList()
		{
			try
			{
				var response = await apiService.UserInitiated.GetAllSkillList(Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Full tag list, requested with the authorization header only.
		/// </summary>
		public static async Task<HttpResponseMessage> GetAllTagList()
		{
			try
			{
				var response = await apiService.UserInitiated.GetAllTagList(Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}



		/// <summary>
		/// One skill level by its id.
		/// </summary>
		public static async Task<HttpResponseMessage> GetSkillLevel(string skillLevelId)
		{
			try
			{
				var response = await apiService.UserInitiated.GetSkillLevel(skillLevelId, Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Notes for the learning object loid.
		/// </summary>
		public static async Task<HttpResponseMessage> GetNotes(string loid)
		{
			try
			{
				var response = await apiService.UserInitiated.GetNotes(loid, Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Badges of the current user id.
		/// </summary>
		public static async Task<HttpResponseMessage> GetUserBadges()
		{
			try
			{
				var response = await apiService.UserInitiated.GetUserBadges(Authorize.Instance.getUserID(), Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// The skill levels the current user has achieved.
		/// </summary>
		public static async Task<HttpResponseMessage> GetUserSkills()
		{
			try
			{
				var response = await apiService.UserInitiated.GetUserSkills(Authorize.Instance.getUserID(), Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Recent-skill request for the current user id.
		/// </summary>
		public static async Task<HttpResponseMessage> GetRecentUserSkill()
		{
			try
			{
				var response = await apiService.UserInitiated.GetRecentUserSkill(Authorize.Instance.getUserID(), Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Recent-badge request for the current user id.
		/// </summary>
		public static async Task<HttpResponseMessage> GetRecentUserBadge()
		{
			try
			{
				var response = await apiService.UserInitiated.GetRecentUserBadge(Authorize.Instance.getUserID(), Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}


		/// <summary>
		/// Catalog filter request with the authorization header only.
		/// </summary>
		public static async Task<HttpResponseMessage> GetCatalogFilters()
		{
			try
			{
				var response = await apiService.UserInitiated.GetCatalogFilters(Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Unlike GetCatalogObjects, this takes no parameters.
		/// </summary>
		public static async Task<HttpResponseMessage> GetCatalogList()
		{
			try
			{
				var response = await apiService.UserInitiated.GetCatalogList(Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static async Task<HttpResponseMessage> GetNotifications(string channels)
		{
			try
			{
				// Same locale handling as the feedback check: a missing UI locale becomes en-US
				// and dashes become underscores, so de-DE is sent as de_DE.
				var locale = DataStore.Instance.getUserUILocale() ?? "en-US";
				locale = locale.Replace("-", "_");
				var response = await apiService.UserInitiated.GetNotifications(Authorize.Instance.getUserID(), channels, locale, Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static async Task<HttpResponseMessage> GetPendingLOCount()
		{
			try
			{
				// The current local time with its UTC offset in the round-trip "o" format,
				// URL-encoded so that its + and : characters are percent-encoded before being
				// passed on.
				var curTime = DateTimeOffset.Now;
				var response = await apiService.UserInitiated.GetPendingLOCount(Authorize.Instance.getUserID(), Authorize.Instance.getAuthForHeader(false), WebUtility.UrlEncode(curTime.ToString("o")));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// L1 feedback for the learning object loid.
		/// </summary>
		public static async Task<HttpResponseMessage> GetL1Feedback(string loid)
		{
			try
			{
				var response = await apiService.UserInitiated.GetL1Feedback(loid, Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// System status request with the authorization header only.
		/// </summary>
		public static async Task<HttpResponseMessage> GetSystemStatus()
		{
			try
			{
				var response = await apiService.UserInitiated.GetSystemStatus(Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}



		/// <summary>
		/// Forwards a url and body from the player as a POST, adding the user's authorization
		/// header.
		/// </summary>
		public static async Task<HttpResponseMessage> PostDataFromPlayer(string url, string postData)
		{
			try
			{
				var response = await apiService.UserInitiated.PostCallFromPlayer(url,  postData, Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Same as PostDataFromPlayer, but sent as PATCH.
		/// </summary>
		public static async Task<HttpResponseMessage> PatchDataFromPlayer(string url, string postData)
		{
			try
			{
				var response = await apiService.UserInitiated.PatchCallFromPlayer(url, postData, Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}


		/// <summary>
		/// DELETE to the url from the player, with no body.
		/// </summary>
		public static async Task<HttpResponseMessage> DeleteDataFromPlayer(string url)
		{
			try
			{
				var response = await apiService.UserInitiated.DeleteCallFromPlayer(url, Authorize.Instance.getAuthForHeader(false));
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

	}
}
