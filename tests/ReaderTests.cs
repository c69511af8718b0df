using System.Text.Json.Nodes;
using PatchVault.Core.Watching;

namespace PatchVault.Tests;

public sealed class ReaderTests
{
    private const string File = """
        -- written by the game
        PatchVaultDB = {
        	["characters"] = {
        		["Thrall-Draenor"] = {
        			["name"] = "Thrall", -- comment after a value
        			["note"] = "say \"hi\" \\n\ttab\
        next \065",
        			["ratio"] = -1.5e2,
        			["flags"] = { true, false, nil, },
        			[3] = 'three',
        			["list"] = { [1] = "a", [2] = "b" },
        			["sparse"] = { [2] = "b", },
        			["mixed"] = { "x"; ["k"] = 'y', },
        			["empty"] = {},
        			["professions"] = { ["Alchemy"] = { ["recipes"] = { 2329, 2330, }, }, ["Mining"] = {}, },
        		},
        	},
        }
        PatchVaultVersion = 3
        """;

    [Fact]
    public async Task The_subset_WoW_writes_becomes_JSON()
    {
        var variables = SavedVariablesReader.Parse(File);
        var thrall = variables["PatchVaultDB"]!["characters"]!["Thrall-Draenor"]!;

        Assert.Equal(3L, (long)variables["PatchVaultVersion"]!);
        Assert.Equal("Thrall", (string)thrall["name"]!);
        Assert.Equal("say \"hi\" \\n\ttab\nnext A", (string)thrall["note"]!);
        Assert.Equal(-150.0, (double)thrall["ratio"]!);
        Assert.Equal("[true,false,null]", thrall["flags"]!.ToJsonString());
        Assert.Equal("three", (string)thrall["3"]!);
        Assert.Equal("""["a","b"]""", thrall["list"]!.ToJsonString());
        Assert.Equal("""{"2":"b"}""", thrall["sparse"]!.ToJsonString());
        Assert.Equal("""{"1":"x","k":"y"}""", thrall["mixed"]!.ToJsonString());
        Assert.Equal("{}", thrall["empty"]!.ToJsonString());

        var (character, data, professions) = Assert.Single(SavedVariablesReader.ReadCharacters(File));
        Assert.Equal(("Thrall-Draenor", 2), (character, professions));
        Assert.True(JsonNode.DeepEquals(thrall, data));
        await Task.CompletedTask;
    }

    [Fact]
    public async Task A_broken_file_is_refused()
    {
        string[] broken =
        [
            "PatchVaultDB = { [\"name\"] = \"Thr",
            "PatchVaultDB { }",
            "PatchVaultDB = { [\"a\"] = 1 [\"b\"] = 2 }",
            "PatchVaultDB = { [\"a\"] = maybe }",
            "PatchVaultDB = { [\"a\"] = \"\\q\" }",
            "PatchVaultDB = { [\"a\"] = 1,",
            "PatchVaultDB =",
        ];

        foreach (var text in broken)
        {
            Assert.Throws<FormatException>(() => SavedVariablesReader.Parse(text));
        }

        await Task.CompletedTask;
    }
}
