<h1>Patch 0.1.0</h1>
<p>New levels &amp; fixes.</p>
<ul>
<li>The launcher&#39;s file check</li>
<li>One<br />two<br/>three<br>four&nbsp;five</li>
</ul>
