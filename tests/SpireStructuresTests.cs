/*
 * Checks how SpireEndpoint assembles request URLs, and how GetCompleteFilter turns a list of
 * field, value and operator entries into one filter string. The expected strings fix the exact
 * output, quoting included, and which inputs raise ArgumentException.
 */
using System;
using System.Collections.Generic;
using Xunit;
using Endpoint = Obdalia.Int.Platform.BSPSpire.SpireStructures.SpireEndpoint;

namespace Obdalia.Int.Platform.BSPSpire.Tests
{
    public class SpireStructuresTests
    {
        [Fact]
        public void EndpointBuildsSchemeVersionAndCompanyOrLink()
        {
            // An empty link gives https, v2 and companies/ACME with the path appended; in the next
            // case the fifth argument picks http, the sixth v1, and a null link acts like an empty
            // one.
            Assert.Equal("https://h:1/api/v2/companies/ACME/customers/", new Endpoint("h:1", "", "ACME", "customers/").Endpoint);
            Assert.Equal("http://h/api/v1/companies/ACME/", new Endpoint("h", null, "ACME", "", true, true).Endpoint);
            // A link replaces "companies" and drops the company.
            Assert.Equal("http://h/api/v2/status", new Endpoint("h", "status", "ACME", "", true).Endpoint);
        }

        /// <summary>
        /// Each array is one entry of field, value and operator, passed to GetCompleteFilter as a
        /// list.
        /// </summary>
        private static string Filter(params string[][] entries)
        {
            return Endpoint.ExtraPathParameters.GetCompleteFilter(new List<string[]>(entries));
        }

        [Fact]
        public void FilterJoinsPlainLikeContainsAndNot()
        {
            // Values are copied verbatim, so string values must carry their own quotes; an empty
            // operator writes field:value, and NOT nests its pair under "$not".
            Assert.Equal("a:1,b:{\"$like\":\"X%\"},c:{\"$contains\":\"Y\"},\"$not\":{d:2}",
                Filter(new[] { "a", "1", "" }, new[] { "b", "\"X%\"", "LIKE" }, new[] { "c", "\"Y\"", "CONTAINS" }, new[] { "d", "2", "NOT" }));
            Assert.Equal("", Filter());
        }

        [Fact]
        public void FilterMakesOneArrayOfAnOrRunAndRefusesALoneOr()
        {
            // The three consecutive OR entries share one "$or" array, while an OR entry followed
            // by a non-OR entry throws.
            Assert.Equal("x:0,\"$or\":[{a:1},{b:2},{c:3}]",
                Filter(new[] { "x", "0", "" }, new[] { "a", "1", "OR" }, new[] { "b", "2", "OR" }, new[] { "c", "3", "OR" }));
            Assert.Throws<ArgumentException>(() => Filter(new[] { "a", "1", "OR" }, new[] { "b", "2", "" }));
        }

        [Fact]
        public void FilterMergesComparisonsOnOneField()
        {
            // Both bounds on p, and both on q, end up in a single object per field, while r keeps
            // its one comparison.
            Assert.Equal("p:{\"$gt\":5,\"$lte\":9},q:{\"$gte\":1,\"$lt\":2},r:{\"$lt\":3}",
                Filter(new[] { "p", "5", "GREATER_THAN" }, new[] { "p", "9", "LESS_THAN_EQUAL" },
                    new[] { "q", "1", "GREATER_THAN_EQUAL" }, new[] { "q", "2", "LESS_THAN" }, new[] { "r", "3", "LESS_THAN" }));
        }

        [Fact]
        public void FilterRefusesWrongDimensionsAndUnknownOperators()
        {
            // An entry must have exactly three parts, and EQUALS is not among the accepted
            // operators.
            Assert.Throws<ArgumentException>(() => Filter(new[] { "a", "1" }));
            Assert.Throws<ArgumentException>(() => Filter(new[] { "a", "1", "EQUALS" }));
        }
    }
}
