// A plain stand-in of the game's server functions, not the game's own cloud code: what
// ParseUserWrapper calls, doing the work on this parse-server.

// The password that ParseUserWrapper.loginUser logs in with.
const PASSWORD = 'NoPassSet';

// Answers {success: true}; a taken name answers {code: 202, message} as a result, since the
// caller counts code 202 as "already signed up", as it does any other failure's {code, message}.
Parse.Cloud.define('signUpUser', async (request) => {
  const user = new Parse.User();
  user.set('username', request.params.username);
  user.set('password', PASSWORD);
  try {
    await user.signUp();
    return { success: true };
  } catch (error) {
    return { code: error.code, message: error.message };
  }
});

// Sets displayName, platformID and facebookID, those of them that were sent, on the calling player.
Parse.Cloud.define('saveUser', async (request) => {
  const user = request.user;
  if (!user) {
    return { code: Parse.Error.INVALID_SESSION_TOKEN, message: 'saveUser needs a logged-in player' };
  }
  for (const key of ['displayName', 'platformID', 'facebookID']) {
    if (key in request.params) {
      user.set(key, request.params[key]);
    }
  }
  try {
    await user.save(null, { useMasterKey: true });
    return { success: true };
  } catch (error) {
    return { code: error.code, message: error.message };
  }
});
