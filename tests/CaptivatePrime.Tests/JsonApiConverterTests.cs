/*
 * JsonApiConverter: a page of learning objects from the server, with their instances, enrolment
 * and skills in "included", becomes LearningObjects with their relationships filled, and the
 * next-page link is kept relative to the server.
 */
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using CaptivatePrime.Model;
using CaptivatePrime.Services.Api;
using Xunit;

namespace CaptivatePrime.Tests
{
    /// <summary>
    /// Being in the "app" collection means xUnit runs these tests one at a time alongside the other
    /// classes in that collection, not in parallel with them.
    /// </summary>
    [Collection("app")]
    public class JsonApiConverterTests
    {
        /// <summary>
        /// Two learning objects: the first links two instances, an enrolment and a skill that reach
        /// "included" only by id, and the second has a null enrolment and no instances. The skill
        /// is two hops deep, going from learningObjectSkill to skillLevel to skill, and the next
        /// link is an absolute URL.
        /// </summary>
        const string Page = @"{
  ""data"": [
    { ""id"": ""course:1"", ""type"": ""learningObject"",
      ""attributes"": { ""name"": ""Safety"", ""loType"": ""course"", ""duration"": 600 },
      ""relationships"": {
        ""instances"": { ""data"": [ { ""id"": ""course:1_1"", ""type"": ""learningObjectInstance"" },
                                     { ""id"": ""course:1_2"", ""type"": ""learningObjectInstance"" } ] },
        ""enrollment"": { ""data"": { ""id"": ""course:1_1_u7"", ""type"": ""learningObjectInstanceEnrollment"" } },
        ""skills"": { ""data"": [ { ""id"": ""course:1_3_1"", ""type"": ""learningObjectSkill"" } ] } } },
    { ""id"": ""course:2"", ""type"": ""learningObject"",
      ""attributes"": { ""name"": ""Driving"", ""loType"": ""course"" },
      ""relationships"": { ""enrollment"": { ""data"": null } } }
  ],
  ""included"": [
    { ""id"": ""course:1_1"", ""type"": ""learningObjectInstance"", ""attributes"": { ""name"": ""Spring"", ""state"": ""Active"" } },
    { ""id"": ""course:1_2"", ""type"": ""learningObjectInstance"", ""attributes"": { ""name"": ""Autumn"", ""state"": ""Active"" } },
    { ""id"": ""course:1_1_u7"", ""type"": ""learningObjectInstanceEnrollment"",
      ""attributes"": { ""state"": ""STARTED"", ""progressPercent"": 40 },
      ""relationships"": { ""loInstance"": { ""data"": { ""id"": ""course:1_1"", ""type"": ""learningObjectInstance"" } } } },
    { ""id"": ""course:1_3_1"", ""type"": ""learningObjectSkill"",
      ""relationships"": { ""skillLevel"": { ""data"": { ""id"": ""3_1"", ""type"": ""skillLevel"" } } } },
    { ""id"": ""3_1"", ""type"": ""skillLevel"", ""attributes"": { ""level"": ""1"", ""name"": ""Beginner"" },
      ""relationships"": { ""skill"": { ""data"": { ""id"": ""3"", ""type"": ""skill"" } } } },
    { ""id"": ""3"", ""type"": ""skill"", ""attributes"": { ""name"": ""First aid"" } }
  ],
  ""links"": { ""next"": ""https://host.test/primeapi/v2/learningObjects?page[cursor]=2"" }
}";

        /// <summary>
        /// Wraps the JSON in a response with the JSON:API media type and the default 200 status, so
        /// the converter reads it as a successful reply.
        /// </summary>
        static HttpResponseMessage Response(string json)
        {
            return new HttpResponseMessage { Content = new StringContent(json, Encoding.UTF8, "application/vnd.api+json") };
        }

        [Fact]
        public async Task A_page_of_learning_objects_comes_with_its_included_resources_and_next_link()
        {
            // The token source is new and never cancelled, so the conversion runs to completion.
            var page = await new JsonApiConverter().ConvertPaginatedObject<LearningObject>(Response(Page), "catalog_0", new CancellationTokenSource());

            Assert.Equal(2, page.Data.Count);
            var course = page.Data[0];
            Assert.Equal("course:1", course.Id);
            Assert.Equal("Safety", course.Name);
            Assert.Equal(LearningObjectType.course, course.LoType);
            // Instance order follows the order of the relationship's data array, not the order of
            // "included".
            Assert.Equal(new[] { "Spring", "Autumn" }, new[] { course.LearningObjInstance[0].Name, course.LearningObjInstance[1].Name });
            Assert.Equal("STARTED", course.EnrolledLO.State);
            // Assert.Same proves that the enrolment's loInstance resolves to the very object
            // already in the course's instance list, not to a second copy built from the same
            // included entry.
            Assert.Same(course.LearningObjInstance[0], course.EnrolledLO.EnrolledLOInstance);
            // Passing this check needs every hop resolved: learningObjectSkill to skillLevel, then
            // skillLevel to skill.
            Assert.Equal("First aid", course.LearningObjSkills[0].skillLevel.Skills.Name);
            // An explicit null enrolment must leave EnrolledLO null rather than an empty object.
            Assert.Null(page.Data[1].EnrolledLO);
            // Only the path and cursor tail are pinned, so any host prefix passes.
            Assert.EndsWith("primeapi/v2/learningObjects?page[cursor]=2", page.Next);
        }

        [Fact]
        public async Task A_cancelled_conversion_throws_and_a_single_resource_converts_alone()
        {
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // The token is cancelled before the call, so ConvertList must check it; ThrowsAnyAsync
            // also accepts derived exceptions such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<System.OperationCanceledException>(() => new JsonApiConverter().ConvertList<LearningObject>(Response(Page), "k", cancelled));

            var one = await new JsonApiConverter().Convert<Skill>(Response(@"{ ""data"": { ""id"": ""3"", ""type"": ""skill"", ""attributes"": { ""name"": ""First aid"" } } }"));
            Assert.Equal("First aid", one.Name);
            // The expected key joins id "3" and type "skill" with an underscore.
            Assert.Equal("3_skill", one.Key);
        }
    }
}
