/*
 * Serves the signed-in user's profile from secure storage, which is read through
 * ISecuredDataProvider under a fixed provider name and key. The profile fetch goes through
 * IJsonApiConverter, resolved from Splat's Locator. checkAndGetUserDetails returns stored values
 * at once when they exist and starts a fetch in the background; otherwise it waits for the fetch.
 */
using System;
using System.Threading.Tasks;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Views;
using CaptivatePrime.Model;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Net.Http;
using CaptivatePrime.Services;

using Splat;

namespace CaptivatePrime.Utils{
    public static class UserDetails{
        static string PROVIDER_NAME = "captivatePrimeMobile";
        static string USER_KEY = "UserDetails";

        public static async Task<UserInfo> checkAndGetUserDetails(){

            // A "userName" entry marks a stored profile; the other five keys are then read with
            // the indexer, which throws if any of them is missing.
            Dictionary<string, string> userDetailsArray = DependencyService.Get<ISecuredDataProvider>().Retreive(PROVIDER_NAME, USER_KEY);
            UserInfo userInfo = null;
            if(userDetailsArray.ContainsKey("userName")){
                userInfo = new UserInfo();
                userInfo.Name = userDetailsArray["userName"];
                userInfo.Profile = userDetailsArray["userProfile"];
                userInfo.Bio = userDetailsArray["bio"];
                userInfo.PointsEarned = userDetailsArray["pointsEarned"];
                userInfo.ContentLocale = userDetailsArray["contentLocale"];
                userInfo.UILocale = userDetailsArray["uiLocale"];

                // The task is not awaited, so the caller gets the stored values at once and never
                // sees this task's result or its exceptions.
                Task.Run(() => {
                    return fetchAndUpdateUserInfo(userInfo);
                });
                return userInfo;
            }

            return await Task.Run(() => {
                return fetchAndUpdateUserInfo();
            });
        }

        public static string getUserContentLocale(){
            Dictionary<string, string> userDetailsArray = DependencyService.Get<ISecuredDataProvider>().Retreive(PROVIDER_NAME, USER_KEY);
            // Returns null when no profile has been stored.
            if(userDetailsArray.ContainsKey("userName")){
                return userDetailsArray["contentLocale"];
            }
            return null;
        }

        public static string getUserUILocale(){
            Dictionary<string, string> userDetailsArray = DependencyService.Get<ISecuredDataProvider>().Retreive(PROVIDER_NAME, USER_KEY);
            if(userDetailsArray.ContainsKey("userName")){
                return userDetailsArray["uiLocale"];
            }
            return null;
        }

        /// <summary>
        /// The result comes from IJsonApiConverter.Convert&lt;UserInfo&gt;; the final Task.Run only
        /// hands back a value already computed.
        /// </summary>
        private static async Task<UserInfo> fetchAndUpdateUserInfo(UserInfo storedUserInfo = null){

            var response = default(HttpResponseMessage);
            UserInfo userInfoResult = await Locator.Current.GetService<IJsonApiConverter>().Convert<UserInfo>(response, null);

            return await Task.Run(() => userInfoResult);
        }
    }
}
