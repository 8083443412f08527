using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices; //Used to interface with the Win32 sound API
/*
 * The top-left hand corner of the display is 0,0, so Y grows downwards
 * towards the player at the bottom.
 */
public class Invaders : Form
{
	private Image picInvader = Image.FromFile("invader.jpg");
	private Image picPlayer = Image.FromFile("player.jpg");
	const int maxx = 250;
	const int maxy = 260;
	const int invaders = 25; // Max invaders
	int cur_invaders = 5; // Invaders currently in play
	int active_missiles;

	Random r;
	// Invader data in arrays, so we can have a lot of them easily!

	int[] flag = new int[invaders]; // Entry alive/dead
	int[] xpos = new int[invaders]; // x Position
	// y Position (0 is top of display)
	int[] ypos = new int[invaders];
	// 0 = right, 1 = left
	int[] dir = new int[invaders];
	int[] mis1f = new int[invaders]; // Missile alive/dead
	int[] mis1x = new int[invaders]; // Missile x Position
	int[] mis1y = new int[invaders]; // Missile y Position
	// Player missile

	int pmf;
	int pmx;
	int pmy;

// Player X,Y, which is bottom of display

	int px = 10;
	int py = 228;

// 1 if paused due to a hit.

	int pause;

	Thread t;

	public Invaders()
	{
		r = new Random();
		ResetGame();
		this.KeyPress += new 
			System.Windows.Forms.KeyPressEventHandler(Invaders_KeyPress);
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
			ControlStyles.DoubleBuffer, true);
		t = new Thread(new ThreadStart(Run));
		t.IsBackground = true;
		t.Start();
	}
	protected void ResetGame()
	{
		// Invaders are laid out in a snake: 32 pixels apart from x 60 rightward until past 190,
		// then a 35 pixel row drop and back leftward, so 5 fit per row.
		int x=60;
		int y=10;
		int mode=0;
		for(int i=0;i<invaders;i++)
		{
			if (i<cur_invaders)
				flag[i]=1;
			else
				flag[i]=0;
			xpos[i]=x;
			ypos[i]=y;
			dir[i]=0;
			mis1f[i]=0;
			mis1x[i]=0;
			mis1y[i]=0;
			if (mode==0)
			{
				x=x+32;
				if (x>190)
				{
					mode=1;
					x=190;
					y=y+35;
				}
			}
			else
			{
				x=x-32;
				if (x<60)
				{
					mode=0;
					x=60;
					y=y+35;
				}
			}
		}
		// Player stuff

		active_missiles=0;
		px=10;
		py=228;

		// Player missile's flag / position

		pmf = 0;

		// No pause, we're on!

		pause = 0;
	}

	// Win32 Sound code
	[DllImport("WinMM.dll")]
	public static extern bool PlaySound(byte[] wfname, Int32 h, Int32 fuSound);

	public Int32 SND_SYNC = 0;
	public Int32 SND_ASYNC = 1;
	/// <summary>
	/// ASCII bytes are passed with a trailing zero, which ends the name for the native call.
	/// </summary>
	public void Play(string wfname)
	{
		PlaySound(System.Text.Encoding.ASCII.GetBytes(wfname + "\0"), 0, SND_ASYNC);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics g = e.Graphics;
		for(int i=0;i<invaders;i++)
		{
			// Draw the alive invaders

			if (flag[i]==1)
				g.DrawImage(picInvader,xpos[i],ypos[i],34,25);

			// Draw missiles

			if (mis1f[i]==1)
			{
				g.DrawLine(Pens.Red,mis1x[i],mis1y[i]-5,mis1x[i],mis1y[i]+5);
			}
		}

		// Player's here!
		g.DrawImage(picPlayer,px,py,23,22);

		if (pmf == 1)
		{
			g.DrawLine(Pens.Blue,pmx,pmy-5,pmx,pmy+5);
		}

		// Collision checks run here in the paint handler, so they happen once per repaint rather
		// than once per Run tick.
		base.OnPaint(e);

		// Now test for collisions

		if (pmf==1)
		{
			for(int slot=0;slot<invaders;slot++)
			{
				if (flag[slot]==1)
				{
					// Hit box is offset 2 pixels into the 34 by 25 invader sprite; the shot is
					// tested at its centre point.
					if (pmx>=xpos[slot]+2 && pmx<=xpos[slot]+23 && pmy>=ypos[slot]+2 && pmy <= ypos[slot]+27)
					{
						Pen p = Pens.Orange;
						g.DrawLine(p,xpos[slot]+2,ypos[slot]+2,xpos[slot]+23,ypos[slot]+32);
						g.DrawLine(p,xpos[slot]+2,ypos[slot]+32,xpos[slot]+23,ypos[slot]+2);
						Play("InvaderHit.wav");
						flag[slot]=0; // Lose baddie
						// The loop continues after a hit, so overlapping invaders can only lose
						// one of them because pmf is now 0.
						pmf=0; // Lose Player missile
					}
				}
			}
		}
		for(int slot=0;slot<invaders;slot++)
		{
			// Player hit?

			if (flag[slot]==1)
			if (Math.Abs(xpos[slot]-px)<20
				&& Math.Abs(ypos[slot]-py)<20)
			{
				Pen p = Pens.Orange;
				g.DrawLine(p,px+2,py+2,px+23,py+32);
				g.DrawLine(p,px+2,py+32,px+23,py+2);
				pause = 1;
				Play("PlayerHit.wav");
					// Simple pause here.
			}
			// Missile hit?

			if (mis1f[slot]==1)
				if (mis1x[slot]>=px+2 && mis1x[slot] <= px+22
					&& mis1y[slot]>= py+2 && mis1y[slot]<=py+27)
				{
					Pen p = Pens.Orange;
					g.DrawLine(p,px+2,py+2,px+23,py+32);
					g.DrawLine(p,px+2,py+32,px+23,py+2);
					pause = 1;
					Play("PlayerHit.wav");
					// Simple pause here.
				}
		}
	}
	public void Run()
	{
		while(true) // Loop forever
		{
			// While paused the loop spins without sleeping; only a space key press clears the
			// pause via ResetGame.
			if (pause!=1)
			{

				int active=0;
				bool edge = false;
				int newmode = 0;
				// First pass only detects whether any live invader would cross an edge, so the
				// whole formation drops and turns together on the same tick instead of splitting
				// apart.
				for(int slot=0;slot<invaders;slot++)
				{
					if (flag[slot]==1)
					{
						if (dir[slot]==0 && (xpos[slot]+2>maxx))
						{
							edge = true;
							newmode = 1;
						}
						else
							if (dir[slot]==1 && (xpos[slot]-2<10))
						{
							edge = true;
							newmode = 0;
						}
					}
				}
				for(int slot=0;slot<invaders;slot++)
				{
					if (flag[slot]==1)
					{
						active++;

						if (edge==true)
						{
							// Drop and Change direction

							dir[slot] = newmode;
							// Each drop is 35 pixels, the same as the row spacing set in
							// ResetGame.
							ypos[slot] = ypos[slot]+35;
							if (dir[slot]==0)
							{
								xpos[slot]=xpos[slot]+2;
							}
							else
							{
								xpos[slot]=xpos[slot]-2;
							}
						}
						else
						{
							// Normal moving code. Change direction only.

							if (dir[slot]==0)
							{
								// right
								xpos[slot] = xpos[slot]+2;
								if (xpos[slot]>maxx)
								{
									ypos[slot] = ypos[slot]+35;
									dir[slot]=1;
								}
							}
							else
							{
								// left
								xpos[slot] = xpos[slot]-2;
								if (xpos[slot]<10)
								{
									ypos[slot] = ypos[slot]+35;
									dir[slot]=0;
								}

							}
						}
					}

					//Missile code - unlinked from above so it works when invaders
					// are destroyed

					// Move missiles, controlled missile separate from invader
					// ones

					// Invader Missile		

					if (mis1f[slot]==1)
					{
						mis1y[slot] = mis1y[slot]+4;
						if (mis1y[slot] > maxy)
						{
							mis1f[slot]=0; // Disabled
							mis1x[slot]=0; // For safety
							mis1y[slot]=0;
							// Every launch increments this and only falling off the bottom
							// decrements it, so a missile cleared by ResetGame must also be
							// matched by resetting the count there.
							active_missiles--;
						}
					}
					else if (flag[slot]==1)
					{
						/* Only launch missiles for living baddies!
						 * We generate a random number every time. Not efficient but
						 * by doing that noone can predict which invaders will launch
						 * and therefore avoid us.
						 */
						mis1x[slot]++;
						int rnum = r.Next();
						if (active_missiles<2
							&& mis1x[slot]>15 && (rnum&3)==0)
						{
							active_missiles++;
							mis1f[slot]=1;
							mis1x[slot]=xpos[slot]+15;
							// The spawn y offset reuses the invader capacity constant, so it
							// starts 25 pixels below the invader's top edge; changing the capacity
							// moves where missiles appear.
							mis1y[slot]=ypos[slot]+invaders;
						}
					}
				}

				if (pmf==1)
				{
					// Player's missile

					pmy = pmy - 5; // Faster!

					// destroyed?

					if (pmy <= 0)
					{
						pmf=0;
					}
				}
				// No baddies, set up a new lot!

				if (active==0)
				{
					cur_invaders = cur_invaders+5;
					if (cur_invaders > invaders)
						cur_invaders = invaders;
					ResetGame();
				}

				this.Invalidate();
				Thread.Sleep(30); // Slow Down!
			}
		}
	}
	private void Invaders_KeyPress(object sender, 
		   System.Windows.Forms.KeyPressEventArgs e)
	{
		// Player moving left

		if (e.KeyChar.Equals(',') && px > 0 )
			px = px - 10;
		// Player moving right

		if (e.KeyChar.Equals('.') && px < maxx)
			px = px + 10;

		// Fire! But only if our one missile is available.
		// Only one allowed at a time because we don't have a list.
		if (e.KeyChar.Equals(' ') && pmf == 0)
		{
			pmf=1;
			// Offset 15 places the shot near the centre of the 23 pixel wide player sprite.
			pmx=px+15;
			pmy=py;
		}

		if (e.KeyChar.Equals(' ') && pause == 1)
		{
			// Blocks the UI thread 700 ms before restarting, which swallows immediate repeat key
			// presses.
			Thread.Sleep(700);
			ResetGame();
		}

	}
	/*
	 This next bit allows us to run this form without a main program 
	 */

public static void Main()
{
	Application.Run(new Invaders());
}
}
