/*
 * Tests list definitions through the List controller: creating a list, adding and renaming
 * columns, input validation, permissions, workflow steps and column relations. CreateList is the
 * helper the other test classes call. A column change follows one order here: ListColumn_Read,
 * then ListColumnInfoDetailPost for the column, then a ListColumnInfo post that applies it to the
 * list's tables.
 */
using System.Net;
using System.Net.Http;
using JALNORELServiceLibrary;
using Xunit;

namespace Jalnorel.Tests
{
    [Collection("Site")]
    public class ListTests
    {
        private readonly SiteFixture site;

        public ListTests(SiteFixture site)
        {
            this.site = site;
        }


        /// <summary>Creates a list through ListInfo and answers its id.</summary>
        public static int CreateList(SiteFixture site, HttpClient client, string title, string tableName)
        {
            var response = site.Post(client, "/talnovio/List/ListInfo", "Id", "0", "Title", title, "TableName", tableName, "Type", "1");
            // The answer must point at the new list's item index.
            Assert.Contains("/talnovio/ListItem/Index/", response.Content.ReadAsStringAsync().Result);
            // Scalar gives a boxed SQLite integer, which is a long, so it is unboxed to long
            // before narrowing; casting the boxed value straight to int would throw
            // InvalidCastException.
            return (int)(long)Database.Scalar("SELECT Id FROM List WHERE TableName = @p0", tableName);
        }

        [Fact]
        public void A_new_list_gets_both_tables_and_a_saved_column_reaches_both()
        {
            var client = site.SignIn();
            var listId = CreateList(site, client, "Ürünler", "Product");
            client.GetAsync(site.Url("/talnovio/List/ListColumn_Read?ListId=" + listId)).Wait();
            Assert.Contains("İşlem Başarılı", SiteFixture.Text(site.Post(client, "/talnovio/List/ListColumnInfoDetailPost",
                "Id", "0", "ListId", listId.ToString(), "Title", "Fiyat", "FieldName", "Price", "Type", "19", "IsGrid", "true")));
            Assert.Equal(HttpStatusCode.Found, site.Post(client, "/talnovio/List/ListColumnInfo?listId=" + listId).StatusCode);
            foreach (var table in new[] { "Product", "ProductHistory" })
                Assert.Equal(1L, Database.Scalar("SELECT COUNT(*) FROM pragma_table_info('" + table + "') WHERE name = 'Price'"));
            // Four columns: the new Price plus the three the list started with.
            Assert.Equal(4L, Database.Scalar("SELECT COUNT(*) FROM ListColumn WHERE ListId = @p0", listId));
        }

        [Fact]
        public void ListInfo_and_the_column_form_refuse_what_they_must()
        {
            var client = site.SignIn();
            // Empty title, empty table name and Type 0 must each produce their own message on the
            // same page.
            var page = SiteFixture.Text(site.Post(client, "/talnovio/List/ListInfo", "Id", "0", "Title", "", "TableName", "", "Type", "0"));
            Assert.Contains("Başlık alanı boş geçilemez", page);
            Assert.Contains("Tablo adı alanı boş geçilemez", page);
            Assert.Contains("Liste Tipini Seçmeniz Gerekmektedir", page);
            // "Order" must be refused as a table name.
            Assert.Contains("tablo adı olarak kullanmanıza izin verilmedi", SiteFixture.Text(site.Post(client, "/talnovio/List/ListInfo", "Id", "0", "Title", "Siparişler", "TableName", "Order", "Type", "1")));
            // Tag exists now, so the lowercase "tag" posted next shows that the duplicate check
            // ignores case.
            CreateList(site, client, "Content", "Tag");
            Assert.Contains("Bu tablo adı zaten kullanılıyor", SiteFixture.Text(site.Post(client, "/talnovio/List/ListInfo", "Id", "0", "Title", "Etiket", "TableName", "tag", "Type", "1")));
            // A table name with a semicolon and spaces falls foul of the letters, digits and
            // underscore rule.
            Assert.Contains("yalnızca harf, rakam ve _", SiteFixture.Text(site.Post(client, "/talnovio/List/ListInfo", "Id", "0", "Title", "X", "TableName", "x; DROP TABLE List", "Type", "1")));
            Assert.Contains("Field name alanı boş geçilemez", SiteFixture.Text(site.Post(client, "/talnovio/List/ListColumnInfoDetailPost", "Id", "0", "ListId", "1", "Title", "T", "FieldName", "", "Type", "1")));

            var tagId = (long)Database.Scalar("SELECT Id FROM List WHERE TableName = 'Tag'");
            var titleId = Database.Scalar("SELECT Id FROM ListColumn WHERE ListId = @p0 AND FieldName = 'Title'", tagId).ToString();
            // Posts the Title column once under its own name and once as Heading. The check after
            // the loop expects the field name to stay Title.
            foreach (var fieldName in new[] { "Title", "Heading" })
            {
                client.GetAsync(site.Url("/talnovio/List/ListColumn_Read?ListId=" + tagId)).Wait();
                site.Post(client, "/talnovio/List/ListColumnInfoDetailPost", "Id", titleId, "ListId", tagId.ToString(), "Title", "Etiket adı", "FieldName", fieldName, "Type", "1");
                site.Post(client, "/talnovio/List/ListColumnInfo?listId=" + tagId);
            }
            Assert.Equal("Title", Database.Scalar("SELECT FieldName FROM ListColumn WHERE Id = @p0", titleId));
            // A new client adds CreatedBy. The apply step refuses it as a name the list already
            // has, and no such column is stored.
            var fresh = site.SignIn();
            fresh.GetAsync(site.Url("/talnovio/List/ListColumn_Read?ListId=" + tagId)).Wait();
            site.Post(fresh, "/talnovio/List/ListColumnInfoDetailPost", "Id", "0", "ListId", tagId.ToString(), "Title", "Ekleyen", "FieldName", "CreatedBy", "Type", "1");
            Assert.Contains("Bu alan adı listede zaten var: CreatedBy", SiteFixture.Text(site.Post(fresh, "/talnovio/List/ListColumnInfo?listId=" + tagId)));
            Assert.Equal(0L, Database.Scalar("SELECT COUNT(*) FROM ListColumn WHERE ListId = @p0 AND FieldName = 'CreatedBy'", tagId));
        }

        [Fact]
        public void Permissions_workflow_steps_and_relations_are_saved_and_read_back()
        {
            var client = site.SignIn();
            var listId = CreateList(site, client, "Yazılar", "Post").ToString();
            var relatedId = CreateList(site, client, "Bölümler", "Section").ToString();
            const string adminRole = "6a1f3c2e-0d4b-4e7a-9c11-2f6b8d0e5a01";

            site.Post(client, "/talnovio/List/EditingInlineCreate?baseListId=" + listId, "RoleId", adminRole, "AllowDelete", "true");
            var permissions = SiteFixture.Text(site.Post(client, "/talnovio/List/PermissionRead", "listId", listId));
            // Total 2: the rule just posted plus one that already existed. The posted role ends up
            // with read, change and delete all true.
            Assert.Contains("\"Total\":2", permissions);
            Assert.Contains("\"AllowRead\":true,\"AllowChange\":true,\"AllowDelete\":true", permissions);

            site.Post(client, "/talnovio/List/ListWorkflowEditing?baseListId=" + listId, "Id", "0", "RoleId", adminRole, "Title", "Yayın onayı", "Order", "1");
            var steps = SiteFixture.Text(site.Post(client, "/talnovio/List/ListWorkflowRead", "listId", listId));
            Assert.Contains("\"Total\":2", steps);
            // The new step with Order 1 joins an existing step with Order 0, which must be listed
            // first.
            Assert.True(steps.IndexOf("\"Order\":0") < steps.IndexOf("Yayın onayı"));

            var columnId = Database.Scalar("SELECT Id FROM ListColumn WHERE ListId = @p0 AND FieldName = 'Title'", int.Parse(listId)).ToString();
            // Relates the Post list's Title column to the Section list; reading it back must
            // report the related table name Section.
            Assert.Contains("\"RelatedListId\":" + relatedId, SiteFixture.Text(site.Post(client, "/talnovio/List/EditingInline_Create", "Id", "0", "ListColumnId", columnId, "RelatedListId", relatedId)));
            Assert.Contains("\"RelatedListTableName\":\"Section\"", SiteFixture.Text(site.Post(client, "/talnovio/List/EditingInline_Read", "listId", listId)));
        }
    }
}
