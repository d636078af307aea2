// Lists the printer commands that getcmds returns, with their arguments and results.
var xhr = new XMLHttpRequest();
xhr.open("GET", "/getcmds");
xhr.onload = function () {
	var div = document.getElementById("cmds");
	div.textContent = "";
	JSON.parse(xhr.responseText).forEach(function (cmd) {
		if (!cmd) return;
		var h = document.createElement("h3");
		h.textContent = cmd.Name;
		var pre = document.createElement("pre");
		pre.textContent = cmd.FpOperation + "\nGET /" + cmd.Url + "\nArgs:\n" + cmd.Args + "\nResults:\n" + cmd.Reses;
		div.appendChild(h);
		div.appendChild(pre);
	});
};
xhr.send();
