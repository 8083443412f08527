/*
 * Drives a live Invaders form from xUnit tests, using reflection to read and write its non-public
 * fields and to call its key and paint handlers. Game builds the form and shows it, then holds the
 * Run thread "t" at the end of each tick. Tests can change state while that thread waits and
 * release exactly one tick with Tick. Paint redirects file descriptor 2 to a temporary file to
 * capture the lines written for sounds, so it needs libc and a Unix-style platform. Each test runs
 * inside a using block, so Dispose releases the held thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// A real game: its own constructor and Run thread, its window shown. The Run thread is held
/// where each tick ends, in its Invalidate, so a test reads and sets the game's fields between
/// ticks and lets one tick run at a time.
/// </summary>
public sealed class Game : IDisposable
{
	public readonly Invaders Form = new Invaders();
	readonly SemaphoreSlim tickDone = new SemaphoreSlim(0), nextTick = new SemaphoreSlim(0);
	volatile bool held = true;

	public Game()
	{
		// Only the Run thread blocks here, and only while held is true; Invalidate calls from any
		// other thread pass through unchanged.
		Form.Invalidated += (sender, e) =>
		{
			if (held && Thread.CurrentThread == Get<Thread>("t"))
			{
				// The order matters: the Run thread signals that its tick has ended before it
				// blocks, so the test's Wait returns while the thread sits in nextTick.Wait.
				tickDone.Release();
				nextTick.Wait();
			}
		};
		Form.Show();
		Assert.True(tickDone.Wait(5000), "the Run thread ends a tick");
	}

	public void Tick()
	{
		// Lets the blocked thread finish its current Invalidate and run one more tick, then waits
		// until that tick reaches Invalidate again.
		nextTick.Release();
		Assert.True(tickDone.Wait(5000), "the Run thread ends a tick");
	}

	static FieldInfo Field(string name) =>
		typeof(Invaders).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
	public T Get<T>(string name) => (T)Field(name).GetValue(Form);
	public int Int(string name) => Get<int>(name);
	public void Set(string name, int value) => Field(name).SetValue(Form, value);

	void Call(string method, EventArgs e) =>
		typeof(Invaders).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { e });

	public void Key(char key) => Call("OnKeyPress", new KeyPressEventArgs(key));

	[DllImport("libc")] static extern int dup(int fd);
	[DllImport("libc")] static extern int dup2(int fd, int to);
	[DllImport("libc")] static extern int close(int fd);

	/// <summary>Paints the game once, and returns what the sound stand-in printed meanwhile.</summary>
	public string Paint()
	{
		string heard = Path.GetTempFileName();
		using (var file = File.OpenWrite(heard))
		using (var bitmap = new Bitmap(300, 300))
		using (var g = Graphics.FromImage(bitmap))
		{
			// Keeps a copy of the real stderr so the finally block can put it back even if OnPaint
			// throws.
			int stderr = dup(2);
			// On Unix the handle of a FileStream is its file descriptor, so anything written to
			// stderr while OnPaint runs lands in the temporary file.
			dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
			try { Call("OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 300, 300))); }
			finally { dup2(stderr, 2); close(stderr); }
		}
		// The file is read only after the using block has closed it, so everything written during
		// the paint is in the file by then.
		return File.ReadAllText(heard);
	}

	public void Dispose()
	{
		// held is cleared before the release, so the freed thread never blocks again in a later
		// Invalidate.
		Set("pause", 0);
		held = false;
		nextTick.Release();
		Form.Dispose();
	}
}

public class InvadersTests
{
	[Fact]
	public void StartShowsTheFirstWaveAndThePlayer()
	{
		using (var game = new Game())
		{
			Assert.True(game.Form.Visible);
			Assert.Equal(new[] { 1, 1, 1, 1, 1, 0 }, game.Get<int[]>("flag").Take(6));
			int[] xpos = game.Get<int[]>("xpos");
			// The constructor waits for one tick, so the wave may already have moved. Each step is
			// 2 pixels, so the offset is even and never negative.
			int marched = xpos[0] - 60;
			Assert.True(marched >= 0 && marched % 2 == 0);
			// The invaders stand 32 pixels apart, for example 60, 92 and so on when no step has
			// been taken.
			Assert.Equal(new[] { 60, 92, 124, 156, 188 }.Select(x => x + marched), xpos.Take(5));
			Assert.Equal(new[] { 10, 10, 10, 10, 10 }, game.Get<int[]>("ypos").Take(5));
			Assert.Equal(10, game.Int("px"));
			Assert.Equal(228, game.Int("py"));
		}
	}

	[Fact]
	public void PlayerMovesWithCommaAndPeriodButNotPastEitherSide()
	{
		using (var game = new Game())
		{
			// With px at 10, one ',' moves the player to 0. A second ',' leaves it at 0, and from
			// 250 a '.' does not move it.
			game.Key(',');
			Assert.Equal(0, game.Int("px"));
			game.Key(',');
			Assert.Equal(0, game.Int("px"));
			game.Key('.');
			Assert.Equal(10, game.Int("px"));
			game.Set("px", 250);
			game.Key('.');
			Assert.Equal(250, game.Int("px"));
		}
	}

	[Fact]
	public void PlayerFiresOneMissileThatFliesUpAndGoesAtTheTop()
	{
		using (var game = new Game())
		{
			// The missile starts at px + 15 and py. A second space while the missile is in flight
			// leaves pmx unchanged, even after the player has moved.
			game.Key(' ');
			Assert.Equal(1, game.Int("pmf"));
			Assert.Equal(25, game.Int("pmx"));
			Assert.Equal(228, game.Int("pmy"));
			game.Key('.');
			game.Key(' ');
			Assert.Equal(25, game.Int("pmx"));
			game.Tick();
			// One tick raises the missile by 5 pixels, from 228 to 223.
			Assert.Equal(223, game.Int("pmy"));
			game.Set("pmy", 5);
			game.Tick();
			Assert.Equal(0, game.Int("pmf"));
		}
	}

	[Fact]
	public void InvadersMarchThenDropAndTurnTogetherAtEitherEdge()
	{
		using (var game = new Game())
		{
			int[] xpos = game.Get<int[]>("xpos"), ypos = game.Get<int[]>("ypos"), dir = game.Get<int[]>("dir");
			int[] x = xpos.Take(5).ToArray(), y = ypos.Take(5).ToArray();
			game.Tick();
			Assert.Equal(x.Select(v => v + 2), xpos.Take(5));
			Assert.Equal(y, ypos.Take(5));

			// When the wave turns at the right edge, every dir changes and every row falls 35. The
			// edge invader goes from 249 to 247 while the others stay where they are.
			xpos[4] = 249; // one more step to the right passes maxx
			game.Tick();
			Assert.Equal(new[] { 1, 1, 1, 1, 1 }, dir.Take(5));
			Assert.Equal(y.Select(v => v + 35), ypos.Take(5));
			Assert.Equal(new[] { x[0], x[1], x[2], x[3], 247 }, xpos.Take(5));

			// On the turn at the left edge the invader at 11 ends at 13, the others move 2, and
			// each row falls a second 35.
			xpos[0] = 11; // one more step to the left passes 10
			game.Tick();
			Assert.Equal(new[] { 0, 0, 0, 0, 0 }, dir.Take(5));
			Assert.Equal(y.Select(v => v + 70), ypos.Take(5));
			Assert.Equal(new[] { 13, x[1] + 2, x[2] + 2, x[3] + 2, 249 }, xpos.Take(5));
		}
	}

	[Fact]
	public void InvadersFireAtMostTwoMissilesAndLoseThemPastTheBottom()
	{
		using (var game = new Game())
		{
			int[] xpos = game.Get<int[]>("xpos"), ypos = game.Get<int[]>("ypos");
			int[] mis1f = game.Get<int[]>("mis1f"), mis1x = game.Get<int[]>("mis1x"), mis1y = game.Get<int[]>("mis1y");
			bool launched = false;
			// The loop is capped at 200 ticks. Each new launch must start at the invader's x + 15
			// and y + 25.
			for (int tick = 0; tick < 200 && !(launched && mis1f.Sum() == 2); tick++)
			{
				int[] flying = (int[])mis1f.Clone();
				game.Tick();
				for (int slot = 0; slot < 5; slot++)
					if (flying[slot] == 0 && mis1f[slot] == 1)
					{
						launched = true;
						Assert.Equal(xpos[slot] + 15, mis1x[slot]);
						Assert.Equal(ypos[slot] + 25, mis1y[slot]);
					}
			}
			Assert.Equal(2, game.Int("active_missiles"));
			// Thirty more ticks never raise the count above two missiles.
			for (int tick = 0; tick < 30; tick++)
			{
				game.Tick();
				Assert.Equal(2, mis1f.Sum());
			}

			int first = Array.IndexOf(mis1f, 1);
			// One 4-pixel fall takes 257 to 261. The missile's flag and y are then both reset, and
			// active_missiles again matches the flags.
			mis1y[first] = 257; // the next 4 pixel fall passes maxy
			game.Tick();
			Assert.Equal(0, mis1f[first]);
			Assert.Equal(0, mis1y[first]);
			Assert.Equal(mis1f.Sum(), game.Int("active_missiles"));
		}
	}

	[Fact]
	public void NextWaveHasFiveMoreInvadersUpToTwentyFive()
	{
		using (var game = new Game())
		{
			int[] flag = game.Get<int[]>("flag");
			Array.Clear(flag, 0, flag.Length);
			game.Tick();
			Assert.Equal(10, game.Int("cur_invaders"));
			Assert.Equal(Enumerable.Repeat(1, 10).Concat(Enumerable.Repeat(0, 15)), flag);
			// The sixth and seventh invaders start a second row 35 pixels lower, placed right to
			// left from 190 in steps of 32.
			Assert.Equal(new[] { 60, 92, 124, 156, 188, 190, 158 }, game.Get<int[]>("xpos").Take(7));
			Assert.Equal(new[] { 10, 10, 10, 10, 10, 45, 45 }, game.Get<int[]>("ypos").Take(7));

			// Set to 25 before the wave is cleared, the count stays 25 and all 25 flags are set.
			game.Set("cur_invaders", 25);
			Array.Clear(flag, 0, flag.Length);
			game.Tick();
			Assert.Equal(25, game.Int("cur_invaders"));
			Assert.Equal(Enumerable.Repeat(1, 25), flag);
		}
	}

	[Fact]
	public void PlayerMissileInAnInvadersHitBoxKillsItWithASound()
	{
		using (var game = new Game())
		{
			int[] flag = game.Get<int[]>("flag");
			int x = game.Get<int[]>("xpos")[2], y = game.Get<int[]>("ypos")[2];
			game.Set("pmf", 1);
			// A missile at x + 24 misses invader 2 and x + 23 hits it, so the hit box ends at x +
			// 23 on its right side.
			game.Set("pmx", x + 24); // just right of the hit box
			game.Set("pmy", y + 10);
			Assert.Equal("", game.Paint());
			Assert.Equal(1, flag[2]);

			game.Set("pmx", x + 23);
			Assert.Equal("PlaySound: InvaderHit.wav\n", game.Paint());
			Assert.Equal(0, flag[2]);
			Assert.Equal(0, game.Int("pmf"));
			Assert.Equal(4, flag.Sum());
		}
	}

	[Fact]
	public void PlayerHitByAMissileOrAnInvaderPausesUntilSpaceRestartsTheWave()
	{
		using (var game = new Game())
		{
			int[] flag = game.Get<int[]>("flag"), xpos = game.Get<int[]>("xpos"), ypos = game.Get<int[]>("ypos");
			int[] mis1f = game.Get<int[]>("mis1f");
			// flag[1] is cleared so the test can see that space restores the whole first wave.
			flag[1] = 0;
			mis1f[0] = 1;
			// The missile sits at px + 22 and py + 27, with the player at px 10 and py 228.
			game.Get<int[]>("mis1x")[0] = 10 + 22;
			game.Get<int[]>("mis1y")[0] = 228 + 27;
			Assert.Equal("PlaySound: PlayerHit.wav\n", game.Paint());
			Assert.Equal(1, game.Int("pause"));

			game.Key(' ');
			Assert.Equal(0, game.Int("pause"));
			Assert.Equal(new[] { 1, 1, 1, 1, 1, 0 }, flag.Take(6));
			Assert.Equal(new[] { 60, 92, 124, 156, 188 }, xpos.Take(5));
			Assert.Equal(new[] { 10, 10, 10, 10, 10 }, ypos.Take(5));
			Assert.Equal(0, mis1f.Sum());

			// An invader at px + 19 and py − 19 also hits the player and pauses the game again.
			xpos[3] = 10 + 19;
			ypos[3] = 228 - 19;
			Assert.Equal("PlaySound: PlayerHit.wav\n", game.Paint());
			Assert.Equal(1, game.Int("pause"));
			game.Key(' ');
			Assert.Equal(0, game.Int("pause"));
		}
	}
}
