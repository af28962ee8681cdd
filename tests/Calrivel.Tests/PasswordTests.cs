/*
 * Drives ChangePasswordViewModel the way its page does. A valid matching pair is saved on the
 * server and in SettingsHelper.Password, and a save without sign-in is refused with the server's
 * message. The validity flags follow each edit.
 */
using Calrivel;
using Calrivel.Resources;
using Calrivel.ViewModels;
using Xunit;

/// <summary>
/// Changing the account's password on the change-password page.
/// </summary>
public class PasswordTests : ApiTest
{
    /// <summary>
    /// Returns (message, null) on OnPasswordSave or (null, message) on OnFailedPasswordSave,
    /// whichever fires first; both handlers are attached before the save starts.
    /// </summary>
    private static async Task<(string saved, string failed)> Save(ChangePasswordViewModel page)
    {
        TaskCompletionSource<(string, string)> result = new();
        page.OnPasswordSave += message => result.TrySetResult((message, null));
        page.OnFailedPasswordSave += message => result.TrySetResult((null, message));
        page.SavePasswordClickedAsync();
        return await Within(result.Task);
    }

    [Fact]
    public async Task NewPassword_IsSaved_SignsIn_AndTheOldOneNoLonger()
    {
        Assert.Null(await SignIn("alice@example.com", "alice-secret"));
        ChangePasswordViewModel page = new ChangePasswordViewModel();
        page.Password = "new-secret-1";
        page.ConfirmPassword = "new-secret-1";

        Assert.Equal((StaticStrings.PASSWORD_SAVE_SUCCESS, null), await Save(page));
        Assert.Equal("new-secret-1", SettingsHelper.Password);
        Assert.Null(await SignIn("alice@example.com", "new-secret-1"));
        // The old password must now fail to sign in, which shows as a non-null result.
        Assert.NotNull(await SignIn("alice@example.com", "alice-secret"));
    }

    [Fact]
    public async Task NewPassword_RefusedWithoutSignIn_IsReportedAndNotStored()
    {
        ChangePasswordViewModel page = new ChangePasswordViewModel();
        page.Password = "new-secret-1";
        page.ConfirmPassword = "new-secret-1";

        (string saved, string failed) = await Save(page);
        Assert.Null(saved);
        Assert.Equal("Sign in first.", failed);
        Assert.Equal("", SettingsHelper.Password);
    }

    [Fact]
    public void ConfirmationState_IsEmptyMatchingOrNot_AndAShortPasswordIsRefused()
    {
        ChangePasswordViewModel page = new ChangePasswordViewModel();

        page.Password = "short";
        Assert.False(page.IsPasswordValid);
        page.ConfirmPassword = "short";
        // 2 also covers a matching pair whose password is too short, not only a mismatch.
        Assert.Equal(2, page.IsPasswordConfirmValid);

        page.Password = "long-enough";
        Assert.True(page.IsPasswordValid);
        page.ConfirmPassword = "";
        Assert.Equal(0, page.IsPasswordConfirmValid);
        page.ConfirmPassword = "long-enough";
        Assert.Equal(1, page.IsPasswordConfirmValid);
        page.Password = "long-enough-2";
        // Editing the password after confirming turns a match (1) back into 2, so the state
        // follows both fields.
        Assert.Equal(2, page.IsPasswordConfirmValid);
    }
}
