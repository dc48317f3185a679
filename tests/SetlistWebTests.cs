/*
 * Tests SetlistWeb.LoadAsync against a local PageServer. One test reads rows from a page's pre
 * block, with entities decoded and 999 marking an unfinished song. The other expects a failure
 * naming the address, both when the page has no rows and when nothing answers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace SetlistEditor.Tests
{
    public class SetlistWebTests
    {
        [Fact]
        public async Task LoadAsync_ReadsTheSetlistTextOfAPage()
        {
            string page = "<html><body><h1>Tonight</h1>\n<pre>1\tOPEN\tSalt &amp; Stone\tRiver Hale\n"
                + "999\t\tPaper Boats\tJune Avenue\n2\tEND\tLast Train\tThe Lanterns\n</pre></body></html>";
            using (PageServer server = new PageServer(page))
            {
                List<SetlistRow> rows = await SetlistWeb.LoadAsync(server.Address);

                Assert.Equal(3, rows.Count);
                Assert.Equal("Salt & Stone", rows[0].Song);
                Assert.Equal("OPEN", rows[0].Tag);
                Assert.True(rows[1].IsUnfinished);
                Assert.False(rows[2].IsUnfinished);
                Assert.Equal("The Lanterns", rows[2].Artist);
            }
        }

        [Fact]
        public async Task LoadAsync_FailsNamingTheAddress_WhenThePageHasNoRowsOrCannotBeReached()
        {
            using (PageServer server = new PageServer("<html><body><p>No set tonight.</p></body></html>"))
            {
                // The server is reachable here but its page has no pre block of rows.
                Exception empty = await Assert.ThrowsAnyAsync<Exception>(() => SetlistWeb.LoadAsync(server.Address));
                Assert.Contains(server.Address, empty.Message);
            }

            // A port freed by FreePort just before, so nothing answers there.
            string closed = String.Format("http://127.0.0.1:{0}/setlist.html", PageServer.FreePort());
            Exception unreachable = await Assert.ThrowsAnyAsync<Exception>(() => SetlistWeb.LoadAsync(closed));
            Assert.Contains(closed, unreachable.Message);
        }
    }
}
