using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Tests;

public class ImportTests
{
    const string Schemas = """
        openapi: 3.0.3
        components:
          schemas:
            Order:
              type: object
              example: { "sku": "A-1", "quantity": 2 }
        """;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void An_openapi_document_with_a_local_referenced_file_becomes_cases(bool yaml)
    {
        var directory = Directory.CreateTempSubdirectory("openapi").FullName;
        Directory.CreateDirectory(Path.Combine(directory, "common"));
        File.WriteAllText(Path.Combine(directory, "common", "schemas.yaml"), Schemas);
        var main = yaml ? """
            openapi: 3.0.3
            servers: [{ url: /v1 }]
            paths:
              /orders/{id}:
                parameters: [{ name: id, in: path, required: true, schema: { type: integer, example: 42 } }]
                put:
                  operationId: replaceOrder
                  parameters: [{ name: dryRun, in: query, schema: { type: boolean, default: false } }]
                  requestBody:
                    content:
                      application/json: { schema: { $ref: "common/schemas.yaml#/components/schemas/Order" } }
                  responses: { "204": { description: done }, "400": { description: bad } }
            """ : """
            { "swagger": "2.0", "host": "api.example.test", "basePath": "/v1", "schemes": ["https"],
              "paths": { "/orders/{id}": { "put": { "operationId": "replaceOrder",
                "parameters": [ { "name": "id", "in": "path", "required": true, "type": "integer", "example": 42 },
                                { "name": "dryRun", "in": "query", "type": "boolean", "default": false },
                                { "name": "body", "in": "body", "schema": { "$ref": "common/schemas.yaml#/components/schemas/Order" } } ],
                "responses": { "204": { "description": "done" } } } } } }
            """;
        File.WriteAllText(Path.Combine(directory, yaml ? "api.yaml" : "api.json"), main);
        var documents = ImportFiles.References(directory);
        Assert.Equal(2, documents.Count);

        var operation = Assert.Single(OpenApiImport.Parse(documents[yaml ? "api.yaml" : "api.json"], "https://api.example.test", documents));
        Assert.Equal("https://api.example.test/v1", operation.BaseUrl);
        var request = operation.Case.Request;
        Assert.Equal(("PUT", "/orders/42"), (request.Method, request.Url));
        Assert.Equal(("dryRun", "false", true), (request.Query[0].Name, request.Query[0].Value, request.Query[0].Enabled));
        Assert.True(request.SendBody);
        Assert.Equal("A-1", System.Text.Json.JsonDocument.Parse(request.Body).RootElement.GetProperty("sku").GetString());
        var check = Assert.Single(operation.Case.Assertions);
        Assert.Equal((CheckKind.Status, "204"), (check.Kind, check.Expected));
        Assert.Equal("replaceOrder", operation.Case.Title);
        // An empty content object sets no body.
        var empty = """{ "openapi": "3.0.0", "paths": { "/a": { "post": { "requestBody": { "content": {} } } } } }""";
        Assert.False(Assert.Single(OpenApiImport.Parse(empty, "https://api.example.test")).Case.Request.SendBody);
    }

    [Fact]
    public void A_reference_to_a_document_that_was_not_supplied_is_refused()
    {
        var json = """{ "openapi": "3.0.0", "paths": { "/a": { "get": { "responses": { "200": { "$ref": "https://remote.test/r.json" } } } } } }""";
        Assert.Throws<InvalidDataException>(() => OpenApiImport.Parse(json, "https://api.example.test"));
        Assert.Throws<InvalidDataException>(() => OpenApiImport.Parse("""{ "info": {} }""", "https://api.example.test"));
    }

    [Fact]
    public void A_postman_collection_becomes_cases_with_folders_variables_auth_and_bodies()
    {
        var collection = """
            { "info": { "name": "Shop", "schema": "https://schema.getpostman.com/json/collection/v2.1.0/collection.json" },
              "variable": [ { "key": "host", "value": "https://shop.test" } ],
              "auth": { "type": "bearer", "bearer": [ { "key": "token", "value": "{{token}}" } ] },
              "item": [
                { "name": "Orders", "variable": [ { "key": "version", "value": "v2" } ],
                  "event": [ { "listen": "test" } ],
                  "item": [
                    { "name": "Create", "request": { "method": "POST",
                        "url": { "raw": "{{host}}/{{version}}/orders?draft=1", "query": [ { "key": "draft", "value": "1" } ] },
                        "body": { "mode": "raw", "raw": "{\"sku\":\"A\"}", "options": { "raw": { "language": "json" } } } } },
                    { "name": "Upload", "request": { "method": "POST", "url": "{{host}}/files",
                        "auth": { "type": "apikey", "apikey": [ { "key": "key", "value": "X-Key" }, { "key": "value", "value": "k1" } ] },
                        "body": { "mode": "formdata", "formdata": [ { "key": "note", "value": "hi" }, { "key": "file", "type": "file", "src": "a.bin" } ] } } } ] },
                { "name": "Ping", "request": { "method": "GET", "url": "{{host}}/{{version}}/ping",
                    "body": { "mode": "urlencoded", "urlencoded": [ { "key": "a", "value": "1", "disabled": true } ] } } } ] }
            """;
        var import = PostmanImport.Parse(collection, "https://fallback.test");
        var cases = import.Package.Cases;
        Assert.Equal(["Orders / Create", "Orders / Upload", "Ping"], cases.Select(c => c.Title));
        var create = cases[0].Request;
        Assert.Equal(("POST", "https://shop.test/v2/orders", "application/json"), (create.Method, create.Url, create.ContentType));
        Assert.Equal(("draft", "1"), (create.Query[0].Name, create.Query[0].Value));
        Assert.Equal("Bearer REPLACE_token", create.Headers.Single(h => h.Name == "Authorization").Value);
        var upload = cases[1].Request;
        Assert.Equal(RequestBodyKind.Multipart, upload.BodyKind);
        Assert.Equal(("note", "hi"), (upload.Parts.Single().Name, upload.Parts.Single().Value));
        Assert.Equal("k1", upload.Headers.Single(h => h.Name == "X-Key").Value);
        var ping = cases[2].Request;
        // The folder's variable reaches only its own items.
        Assert.Equal("https://shop.test/REPLACE_version/ping", ping.Url);
        Assert.Equal(RequestBodyKind.FormUrlEncoded, ping.BodyKind);
        Assert.False(ping.Parts.Single().Enabled);
        Assert.Contains("Provide a value for variable token.", import.Warnings);
        Assert.Contains("Orders / Upload: attach multipart file 'file' manually.", import.Warnings);
        Assert.Contains("Orders: scripts are not executed or translated. Recreate their setup and assertions.", import.Warnings);
        Assert.Equal(import.Warnings.Count, import.Warnings.Distinct().Count());
    }
}
