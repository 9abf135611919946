using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;

namespace ZenroTec.Protocol.Tests;

public class SecurityTests
{
    [Fact]
    public void Enrollment_proof_verifies_only_for_same_secret_and_agent()
    {
        var proof = AgentEnrollmentProof.ComputeProof("secret-1", "agent-a");
        Assert.True(AgentEnrollmentProof.VerifyProof("secret-1", "agent-a", proof));
        Assert.False(AgentEnrollmentProof.VerifyProof("secret-2", "agent-a", proof));
        Assert.False(AgentEnrollmentProof.VerifyProof("secret-1", "agent-b", proof));
        Assert.False(AgentEnrollmentProof.VerifyProof("secret-1", "agent-a", "not base64!"));
        Assert.False(AgentEnrollmentProof.VerifyProof("secret-1", "agent-a", null));
    }

    [Fact]
    public void Pin_code_is_valid_in_its_slot_and_the_previous_one_only()
    {
        var secret = ScreenViewPinCode.GenerateSecret();
        var t = new DateTimeOffset(2026, 12, 15, 10, 0, 0, TimeSpan.Zero);
        var code = ScreenViewPinCode.Compute(secret, t);
        Assert.Equal(6, code.Length);
        Assert.True(ScreenViewPinCode.Verify(code, secret, t.AddMinutes(30)));
        Assert.True(ScreenViewPinCode.Verify(code, secret, t.AddHours(1)));
        Assert.False(ScreenViewPinCode.Verify(code, secret, t.AddHours(1), allowPreviousSlot: false));
        Assert.False(ScreenViewPinCode.Verify(code, secret, t.AddHours(2)));
        Assert.False(ScreenViewPinCode.Verify(code, ScreenViewPinCode.GenerateSecret(), t));
    }

    [Fact]
    public void Pin_code_without_a_secret_accepts_no_code()
    {
        var t = new DateTimeOffset(2026, 12, 15, 10, 0, 0, TimeSpan.Zero);
        Assert.False(ScreenViewPinCode.Verify("000000", null, t));
        Assert.False(ScreenViewPinCode.Verify("000000", "  ", t));
    }

    [Fact]
    public void Password_hash_verifies_the_password_and_nothing_else()
    {
        var (hash, salt, iterations) = ScreenViewPasswordHasher.HashPassword("correct horse", 1000);
        Assert.True(ScreenViewPasswordHasher.Verify("correct horse", hash, salt, iterations));
        Assert.False(ScreenViewPasswordHasher.Verify("correct horse!", hash, salt, iterations));
        Assert.False(ScreenViewPasswordHasher.Verify("correct horse", hash, salt, iterations + 1));
    }
}
