using System.Security.Cryptography;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;

namespace PrintSplitter.Tests.Infrastructure;

public class UpdatePackageTests
{
    [Fact]
    public async Task Only_the_offered_bytes_are_staged_and_the_staged_file_goes_with_the_package()
    {
        using var data = new DataRoot();
        var updates = data.NewDirectory("updates");
        var bytes = RandomNumberGenerator.GetBytes(1000);
        var offer = new ControlledUpdateOffer(Guid.NewGuid(), Guid.NewGuid(), "1.2.4", Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length, "msi");

        await Assert.ThrowsAsync<DomainValidationException>(() => StagedUpdatePackage.CreateAsync(updates, new MemoryStream(bytes),
            offer with { ArtifactSha256 = new string('0', 64) }));
        var package = await StagedUpdatePackage.CreateAsync(updates, new MemoryStream(bytes), offer);
        Assert.Equal(bytes, File.ReadAllBytes(package.FilePath));
        await package.RevalidateContentAsync();
        package.Dispose();
        Assert.False(File.Exists(package.FilePath));
        Assert.Empty(Directory.GetFiles(updates));
    }
}

public class InstalledReleaseDescriptorTests
{
    [Fact]
    public void Descriptor_is_accepted_only_when_signed_by_its_trusted_key_for_the_running_version()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var hash = new string('A', 64);
        var descriptor = new InstalledReleaseDescriptor(1, InstalledReleaseDescriptorContract.Purpose, "k1",
            new PublicationArtifact(Guid.NewGuid(), Guid.NewGuid(), hash, "1.2.4", hash, 10, "msi"), new string('B', 40),
            [.. InstalledReleaseDescriptorContract.RequiredComponents.Select(name => new InstalledReleaseFile(name, 1, hash))]);
        var payload = InstalledReleaseDescriptorContract.Serialize(descriptor);
        var signature = key.SignData(InstalledReleaseDescriptorContract.SigningMessage(payload), HashAlgorithmName.SHA256);
        var keys = new Dictionary<string, string> { ["k1"] = key.ExportSubjectPublicKeyInfoPem() };

        var accepted = InstalledReleaseDescriptorContract.Authenticate(payload, signature, keys, "1.2.4", descriptor.PublisherThumbprint);
        Assert.Equal(descriptor.Artifact, accepted.Artifact);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        foreach (var refused in new Action[]
        {
            () => InstalledReleaseDescriptorContract.Authenticate(payload, signature, keys, "1.2.5", descriptor.PublisherThumbprint),
            () => InstalledReleaseDescriptorContract.Authenticate(payload, signature,
                new Dictionary<string, string> { ["k1"] = other.ExportSubjectPublicKeyInfoPem() }, "1.2.4", descriptor.PublisherThumbprint),
            () => InstalledReleaseDescriptorContract.Authenticate([.. payload[..^1], (byte)' ', (byte)'}'], signature, keys, "1.2.4",
                descriptor.PublisherThumbprint)
        })
            Assert.Throws<DomainValidationException>(refused);
    }
}
