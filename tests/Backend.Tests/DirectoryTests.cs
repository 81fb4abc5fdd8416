using MOCommunicator;

namespace Backend.Tests
{
    // Users and the domain.
    public class DirectoryTests
    {
        private static GraphUserModel Model(string name)
        {
            return new GraphUserModel
            {
                AccountEnabled = true,
                DisplayName = name,
                MailNickname = name,
                UserPrincipalName = name + "@test.com",
                PasswordProfile = new PasswordProfileModel { Password = "P@ssw0rd-" + name, ForceChangePasswordNextSignIn = true }
            };
        }

        [Fact]
        public void CreatedUsersAreListedAcrossEveryPage()
        {
            string error = "";
            string token = Graph.Token();
            var users = new UserOperations();
            // Eleven new users join the seeded alex and bianca, and GetUsers has to follow every
            // page to list them.
            var ids = Enumerable.Range(0, 11).Select(i => users.CreateUser(Model("user" + i), token, ref error)).ToList();

            var listed = users.GetUsers(token, ref error);

            Assert.All(ids, id => Assert.False(string.IsNullOrEmpty(id)));
            // Other tests and earlier runs may have created users too, so only containment is
            // checked.
            Assert.Superset(ids.Append("alex").Append("bianca").ToHashSet(), listed.Select(u => u.Id).ToHashSet());
            Assert.Equal("user3@test.com", listed.Single(u => u.Id == ids[3]).UserPrincipalName);
        }

        [Fact]
        public void RefusedModelThrows()
        {
            string error = "";
            var model = Model("nopassword");
            // With no password profile the service answers Request_BadRequest. CreateUser throws
            // with that text after its own prefix instead of only setting error.
            model.PasswordProfile = null;
            var thrown = Assert.Throws<Exception>(() => new UserOperations().CreateUser(model, Graph.Token(), ref error));
            Assert.Matches("^User creation failed: .*Request_BadRequest.*'passwordProfile'", thrown.Message);
        }

        [Fact]
        public void DomainNameIsTheDefaultDomain()
        {
            string error = "";
            Assert.Equal("test.com", new OtherOpearations().GetDomainName(Graph.Token(), ref error));
        }
    }
}
