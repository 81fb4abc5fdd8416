using System.Net.Http.Json;
using MOCommunicator;

namespace Backend.Tests
{
    // Contacts, tasks and calendars, through the library as a caller uses it.
    public class OutlookTests
    {
        [Fact]
        public void CopiedContactsKeepNamesEmailAndPostalAddresses()
        {
            string error = "";
            var contacts = new ContactOprations(Graph.Tokens(), Graph.Logger("contacts"), null);
            var source = contacts.GetContactFolders(ref error, "alex").Single(f => f.displayName == "People");
            var people = contacts.GetContactItemsList(ref error, "alex", source.id);
            // The parent's name is unique, so the fixed name "Copied" can repeat across runs.
            string parentId = contacts.CreateContactFolder(ref error, "bianca", "Parent " + Guid.NewGuid().ToString("N"));
            string folderId = contacts.CreateContactFolder(ref error, "bianca", "Copied", parentId);
            Assert.False(string.IsNullOrEmpty(folderId), error);

            foreach (var contact in people)
            {
                // Failure is reported only through error, so error is checked after each contact.
                contacts.UploadContact(contact, "bianca", folderId, ref error);
                Assert.True(string.IsNullOrEmpty(error), error);
            }

            var copies = contacts.GetContactItemsListInResponse(ref error, "bianca", folderId);
            Assert.Equal(new[] { "Dana Lee", "Eli Park" }, copies.Select(c => c.displayName));
            Assert.Equal("dana@example.com", copies[0].primaryEmailAddress.address);
            // Eli's address stays in the secondary slot, not the primary.
            Assert.Equal("eli@example.org", copies[1].secondaryEmailAddress.address);
            Assert.Equal("5 Main St|Austin|TX|73301|business", string.Join("|", copies[0].postalAddresses.Select(a => $"{a.street}|{a.city}|{a.state}|{a.postalCode}|{a.type}")));
            Assert.Equal("Boise", copies[1].postalAddresses.Single().city);
            Assert.Contains(contacts.GetContactFolders(ref error, "bianca", parentId), f => f.id == folderId);
        }

        [Fact]
        public async Task TaskListsAndTasks()
        {
            string error = "";
            var tasks = new TaskOperations(Graph.Logger("tasks"), Graph.Tokens(), null);

            // Creation takes the principal name, while listing below uses the bare id.
            string listId = tasks.CreateTaskFolder(null, "Errands", "alex@test.com", ref error);

            Assert.False(string.IsNullOrEmpty(listId), error);
            Assert.Contains(tasks.GetTaskFolders("alex", null, ref error), f => f.Id == listId && f.DisplayName == "Errands");
            var titles = Enumerable.Range(0, 11).Select(i => $"Errand {i}").ToList();
            using (var client = Graph.Client())
            {
                foreach (var title in titles)
                {
                    (await client.PostAsJsonAsync($"https://graph.microsoft.com/v1.0/users/alex/todo/lists/{listId}/tasks", new { title })).EnsureSuccessStatusCode();
                }
            }
            // Tasks come back in the order they were posted.
            Assert.Equal(titles, tasks.GetTaskItemsList("alex", listId, ref error).Select(t => t.Subject));
            // Passing a list id as parent lists that list's tasks as folders, named by their
            // titles.
            Assert.Equal(titles, tasks.GetTaskFolders("alex", listId, ref error).Select(f => f.DisplayName));
            // A null list id reads the seeded list, which holds one task.
            var seeded = Assert.Single(tasks.GetTaskItemsList("alex", null, ref error));
            Assert.Equal("Write the report", seeded.Subject);
            // The expected time has no Kind, so it compares as the plain stored clock time.
            Assert.Equal(new DateTime(2026, 11, 2, 9, 0, 0), seeded.creaetedtime);
            var content = tasks.GetTaskContent("alex", "alex-tasks", seeded.Id, ref error);
            Assert.Equal("high", content.importance);
            Assert.Equal("Due Friday", content.body.Content);
            // An empty display name gives null here, while mail CreateFolder gives "".
            Assert.Null(tasks.CreateTaskFolder(null, "", "alex", ref error));
            Assert.Equal("Display name cannot be empty.", error);
        }

        [Fact]
        public async Task CalendarsAndEveryEventAcrossPages()
        {
            string error = "";
            var calendar = new calendraOpTruGraphAPI(Graph.Tokens(), Graph.Logger("calendar"), null);
            var folders = calendar.getCalenderFolder("alex", null, ref error);
            Assert.Equal("alex-calendar", folders.Single(f => f.isDefaultCalendar).Id);
            using (var client = Graph.Client())
            {
                // 205 events are posted in order, and all of them must come back in that order
                // across pages.
                for (int i = 0; i < 205; i++)
                {
                    var posted = await client.PostAsJsonAsync("https://graph.microsoft.com/v1.0/users/alex/calendars/alex-work/events",
                        new { subject = $"Meeting {i}", start = new { dateTime = "2026-12-01T09:00:00", timeZone = "UTC" } });
                    posted.EnsureSuccessStatusCode();
                }
            }

            var events = calendar.GetEventsByCalendarId("alex", "alex-work");

            Assert.Equal(Enumerable.Range(0, 205).Select(i => $"Meeting {i}"), events.Select(e => e.Subject));
            Assert.Equal("2026-12-01T09:00:00", events[0].Start.DateTime);
            // This method takes no error argument, so an unknown calendar surfaces as an
            // exception.
            Assert.ThrowsAny<Exception>(() => calendar.GetEventsByCalendarId("alex", "no-such-calendar"));
        }
    }
}
